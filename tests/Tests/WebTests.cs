using System.Linq;
using System.Threading.Tasks;
using Xunit;

/// <summary>The web API's user and portal jobs through its routes.</summary>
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

    /// <summary>A subject granted to a role (api/Frame/SaveSubject) is among the user options' subjects (User/GetOpt) of a
    /// user in that role: the objects a user has rights on through his roles (ES_v_BoAclUser).</summary>
    [Fact]
    public async Task ASubjectGrantedToARoleIsListedForItsUsers()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_Role (RoleId, RoleName) values (7, 'Desks'); insert into esapp1.ES_UserRole (RoleId, UserId) values (7, 1)");
        var c = await _app.LoggedIn();
        var saved = await WebApp.Post(c, "/api/Frame/SaveSubject", ("id", "0"), ("name", "ClerksDesk"), ("auths[0].AuthBy", "0"), ("auths[0].Id", "7"),
            ("designers[0].Id", "1"), ("designers[0].Name", "Admin"), ("designers[0].Dgn", "true"), ("showLeftTree", "true"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var opt = await WebApp.Post(c, "/api/User/GetOpt");
        Assert.Contains("ClerksDesk", opt["data"]["banners"].Select(b => (string)b["bannerName"]));
    }

    /// <summary>A mobile menu that only those granted may see (api/MbMenu/SaveMenu, SaveMenuAcl), granted to two roles, is on the
    /// mobile home (Mb/Valid) of a user in both: the objects a user has rights on through his roles (ES_v_BoAclUser), each once.</summary>
    [Fact]
    public async Task AMobileMenuGrantedToTwoRolesIsOnTheHomeOfTheirUser()
    {
        TestDb.Scalar("es_web", "insert into esapp1.ES_Role (RoleId, RoleName) values (5, 'Clerks'), (6, 'Buyers'); insert into esapp1.ES_UserRole (RoleId, UserId) values (5, 1), (6, 1)");
        var c = await _app.LoggedIn();
        c.DefaultRequestHeaders.Referrer = new System.Uri("http://localhost/m/"); // the mobile designer's page
        var saved = await WebApp.Post(c, "/api/MbMenu/SaveMenu", ("menuStr", "{\"MenuName\":\"Orders\",\"Valid\":true}"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        int id = (int)(await WebApp.Post(c, "/api/MbMenu/GetMenus"))["data"].Single(m => (string)m["menuName"] == "Orders")["menuId"];
        saved = await WebApp.Post(c, "/api/MbMenu/SaveMenuAcl", ("menuId", id.ToString()), ("useAuth", "true"), ("auths[0].AuthBy", "0"), ("auths[0].Id", "5"), ("auths[1].AuthBy", "0"), ("auths[1].Id", "6"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var home = await WebApp.Post(c, "/api/Mb/Valid");
        Assert.True(0 == (int)home["ret"], home.ToString());
        Assert.Contains("Orders", home["data"]["menus"].Select(m => (string)m["menuName"]));
    }

    /// <summary>A visitor (no login) on the mobile home (Mb/Valid) of an application open to visitors (MbFunc/SaveGlobalStyle, a menu
    /// for visitors) whose visitor-database cookie names no application (ESSystem) gets that application's visitor menus.</summary>
    [Fact]
    public async Task AVisitorCookieNamingNoApplicationGetsTheApplicationsVisitorMenus()
    {
        var c = await _app.LoggedIn();
        c.DefaultRequestHeaders.Referrer = new System.Uri("http://localhost/m/"); // the mobile designer's page
        var saved = await WebApp.Post(c, "/api/MbFunc/SaveGlobalStyle", ("type", "2"), ("visitor", "true"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        saved = await WebApp.Post(c, "/api/MbMenu/SaveMenu", ("menuStr", "{\"MenuName\":\"Guests\",\"Valid\":true,\"Visitor\":true}"));
        Assert.True(0 == (int)saved["ret"], saved.ToString());
        var visitor = _app.CreateClient();
        visitor.DefaultRequestHeaders.Add("Cookie", "__VisitorDB=ESSystem");
        var home = await WebApp.Post(visitor, "/api/Mb/Valid");
        Assert.True(home["data"]?["menus"]?.Any(m => (string)m["menuName"] == "Guests") == true, home.ToString());
    }
}
