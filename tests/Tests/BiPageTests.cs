using System.Threading.Tasks;
using Xunit;

/// <summary>The BI web app's pages (the views its MVC controllers render) for a session made behind the
/// login check.</summary>
[Collection("BI")]
public class BiPageTests
{
    readonly BiApp _app;
    public BiPageTests(BiApp app) { _app = app; }

    [Fact]
    public async Task TheSetupPageShowsTheSettingsAndPostsToTheSetupRoute()
    {
        string page = await _app.Browser().GetStringAsync("/Setup/Index");
        Assert.Contains("action=\"/api/Setup/Index\"", page);
        Assert.Contains("name=\"DBServer\" value=\"127.0.0.1:" + TestDb.Port + "\"", page);
    }

    [Fact]
    public async Task TheLoginPagePostsTheLoginToTheLoginRoute()
    {
        string page = await _app.Browser().GetStringAsync("/Account/Login");
        Assert.Contains("action=\"/api/Account/Login\"", page);
        Assert.Contains("name=\"loginName\"", page);
    }

    [Fact]
    public async Task APageWithoutALoginSendsToTheLoginWhateverItsQuerySays()
    {
        var c = _app.Browser();
        Assert.Contains("Help/Msg?code=", await (await c.GetAsync("/Manage/Index?view=about")).Content.ReadAsStringAsync());
        Assert.DoesNotContain("Help/Msg?code=", await c.GetStringAsync("/Help/Msg?code=none&msg=x&url=..%2fAccount%2fLogin"));
    }

    [Fact]
    public async Task ABoardPageShowsTheBoardAndItsComponents()
    {
        await BiApp.Post(_app.Browser(), "/api/Setup/InitBI");
        var c = await _app.LoggedIn();
        int orders = (int)TestDb.Scalar("esmasterdb", "select tableid from esapp1.es_bitable where dtid = 4");
        var b = await BiApp.Post(c, "/api/Analysis/AutoCreateBoard", ("tableId", orders.ToString()), ("BoardName", "quarter"), ("selFld", "[{\"fld\":" + TestDb.Scalar("esmasterdb", $"select min(tablefldid) from esapp1.es_bitablefield where tableid = {orders}") + ",\"fldname\":\"id\",\"fldtype\":1,\"sum\":0}]"));
        string page = await c.GetStringAsync("/Analysis/Design?objId=" + (int)b["data"]["objId"]);
        Assert.Contains("<h2>quarter</h2>", page);
        Assert.Contains("/Analysis/LoadCEChart?cid=", page);
    }

    [Fact]
    public async Task TheTableRegistrationPageHasTheOneTableFormAndTheBatchForm()
    {
        var c = await _app.LoggedIn();
        Assert.Contains("action=\"/api/Manage/RegOneTab\"", await c.GetStringAsync("/Manage/DSourceTReg?tables=[\"orders\"]"));
        Assert.Contains("action=\"/api/Manage/RegBatchTab\"", await c.GetStringAsync("/Manage/DSourceTReg?tables=[\"orders\",\"region\"]"));
    }
}
