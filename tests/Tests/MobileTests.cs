using ESPub;
using Xunit;

/// <summary>Mobile and messaging apps (005): the mobile to-do list, the mobile app's style and the Lark app of an application.</summary>
public class MobileTests
{
    /// <summary>The mobile to-do list of a task (MbController.TodoList: MbTodoList over ES_v_Todo): a case saved at its
    /// first step shows at the next step for its user.</summary>
    [Fact]
    public void TheMobileToDoListOfATaskShowsTheCaseAtItsNextStep()
    {
        var st = CaseEngineTests.St("es_mb_todo");
        string rcId = CaseEngineTests.SaveFirstStep(st, out cWfTask check, out _);
        var list = new MbTodoList(st);
        Assert.True(list.GetPage(check.TId, 1, 1, "", ""), list.ErrDescription);
        Assert.Equal(1, list.RecordNum);
        Assert.Equal((rcId, "Check", "Orders"), (list.GetFldText("RcId", 0), list.GetFldText("TaskName", 0), list.GetFldText("RtName", 0)));
        var other = new MbTodoList(st);
        Assert.True(other.GetPage(check.TId, 2, 1, "", ""), other.ErrDescription);
        Assert.Equal(0, other.RecordNum);
    }

    /// <summary>The mobile style page (MbFuncController.SaveGlobalStyle): the first save adds the one setting,
    /// a later one updates it.</summary>
    [Fact]
    public void TheMobileStyleIsAddedOnceThenUpdated()
    {
        var repo = new MbSettingRepository(AreaDb.St("es_mb_setting"));
        Assert.Null(repo.GetMbSetting());
        Assert.True(repo.Save(new MbSetting { AppTitle = "Orders", ThemeColor = "#036" }), repo.ErrDescription);
        MbSetting saved = repo.GetMbSetting();
        Assert.Equal((1, "Orders", "#036"), (saved.SettingId, saved.AppTitle, saved.ThemeColor));
        saved.ThemeColor = "#c00";
        Assert.True(repo.Save(saved), repo.ErrDescription);
        Assert.Equal("#c00", repo.GetMbSetting().ThemeColor);
        Assert.Equal(1L, TestDb.Scalar("es_mb_setting", "select count(*) from esapp1.es_mbsetting"));
    }

    /// <summary>The Lark app page (MbSysController.SaveFsApp): an application's app is saved in ESSystem, found
    /// by the application and saved again in place; its name stays unique.</summary>
    [Fact]
    public void AnApplicationsLarkAppIsSavedAndFoundByTheApplication()
    {
        var st = AreaDb.St("es_mb_fsapp");
        TestDb.Scalar("es_mb_fsapp", "insert into essystem.ES_Application (Db, appId, appName) values ('ESApp1', 1, 'App 1')");
        var repo = new FsAppRepository(st);
        var app = new FsApp_ { AppId = 1, FsAppId = "cli_1", FsAppName = "ESApp1_FsApp", Url = "http://127.0.0.1/a" };
        Assert.True(repo.Save2DB(app), repo.ErrDescription);
        FsApp_ found = repo.GetOneByAppId(1);
        Assert.Equal(("cli_1", "ESApp1", app.Id), (found.FsAppId, found.Db, found.Id));
        found.Url = "http://127.0.0.1/b";
        Assert.True(repo.Save2DB(found), repo.ErrDescription);
        Assert.Equal("http://127.0.0.1/b", repo.GetOneByAppId(1).Url);
        Assert.Single(repo.GetAll());
        Assert.False(new FsAppRepository(st).Save2DB(new FsApp_ { AppId = 2, FsAppId = "cli_2", FsAppName = "ESApp1_FsApp" }));
    }
}
