using ES;
using Xunit;

/// <summary>Users and organisation: a user saved through ESUserRepo and found again.</summary>
public class UsersTests
{
    [Fact]
    public void AUserAddedIsFoundByItsLoginName()
    {
        var repo = new ESUserRepo();
        repo.Connect(AreaDb.St("es_users_add"));
        var u = new ESUser { Login = "jdoe", Name = "jdoe", DispName = "John Doe" };
        Assert.True(repo.Save(ref u), repo.ErrDescription);
        Assert.True(u.Id > 0);

        ESUser found = repo.GetOne("jdoe", CESEnum_KeyName.esbylogin);
        Assert.True(found != null, repo.ErrDescription);
        Assert.Equal((u.Id, "John Doe"), (found.Id, found.DispName));
        Assert.Null(repo.GetOne("nobody", CESEnum_KeyName.esbylogin));
    }

    /// <summary>An added user property (ESAddPropSettingRepo) deleted by its id alone is gone from the list.</summary>
    [Fact]
    public void AnAddedPropertyDeletedByItsIdIsGone()
    {
        var repo = new ESAddPropSettingRepo();
        repo.Connect(AreaDb.St("es_users_prop"));
        var x = new ESAddPropSetting { DtId = 1, Name = "Badge", RealName = "[APF01]", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "varchar(50)", L = 50 };
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        int dtId = 0;
        Assert.Contains(repo.GetAll(ref dtId), s => s.Id == x.Id);
        Assert.True(repo.Delete(x.Id.ToString(), ""), repo.ErrDescription);
        Assert.DoesNotContain(repo.GetAll(ref dtId), s => s.Id == x.Id);
    }

    /// <summary>With consolidated accounts on, a new user is copied into the other application (ESApp2) and keeps his own
    /// id and department.</summary>
    [Fact]
    public void ANewUserCopiedToAnotherApplicationKeepsHisIdAndDepartment()
    {
        var st = AreaDb.St("es_users_sync");
        var sys = new ESSysSettingRepo();
        sys.Connect(st, "ESSystem");
        var opt = sys.GetOption();
        opt.ConsolidatedAccount = true;
        Assert.True(sys.SetOption(opt), sys.ErrDescription);
        var apps = new ESApplicationRepo();
        apps.Connect(st, "ESSystem");
        Assert.True(apps.Create(new cESApplication { AppName = "Two", Alias = "Two", Db = "ESApp2" }, false), apps.ErrDescription);
        InstallSchemaTests.RunList(InstallSchemaTests.Db("es_users_sync", "ESApp2"), "ESApp.ini");
        var depts = new ESDeptRepo();
        depts.Connect(st);
        Assert.True(depts.Save(new ESDept { No = "D1", Name = "Sales" }), depts.ErrDescription);
        int deptId = ((ESDept)depts.MyObj).Id;
        var repo = new ESUserRepo();
        repo.Connect(st);
        var u = new ESUser { Login = "kim", Name = "kim", DispName = "Kim", DeptId = deptId };
        Assert.True(repo.Save(ref u), repo.ErrDescription);
        Assert.Equal((repo.GetOne("kim", CESEnum_KeyName.esbylogin).Id, deptId), (u.Id, u.DeptId));
        var other = new ESUserRepo();
        other.Connect(st, "ESApp2");
        Assert.NotNull(other.GetOne("kim", CESEnum_KeyName.esbylogin));
    }

    /// <summary>A template deleted from recent and shortcut lists kept without names (ESUser.DeleteRecentTmp) leaves the others.</summary>
    [Fact]
    public void ATemplateIsDeletedFromListsWithoutNames()
    {
        var u = new ESUser { RecentDgnTmps = "12,34", ShortCuts = "12" };
        u.DeleteRecentTmp("12", "Orders");
        Assert.Equal(("34|", "|"), (u.RecentDgnTmps, u.ShortCuts));
    }

    /// <summary>A department number that does not exist is not deleted (ESDeptRepo.Delete, DeleteGlobalDept), nor listed as
    /// deleted by Delete_n.</summary>
    [Fact]
    public void AMissingDepartmentIsNotDeleted()
    {
        var repo = new ESDeptRepo();
        repo.Connect(AreaDb.St("es_users_nodept"));
        Assert.False(repo.Delete("D99"));
        Assert.False(repo.DeleteGlobalDept("D99"));
        string deleted = null;
        Assert.True(repo.Delete_n("D99", ref deleted));
        Assert.Equal("", deleted);
    }

    /// <summary>A role Pilots with a user (ESRoleRepo): the role read with its users and no filter (the first, Administrators) has not Pilots' user.</summary>
    [Fact]
    public void ARoleReadWithoutAFilterHasOnlyItsOwnUsers()
    {
        var st = AreaDb.St("es_users_role");
        var repo = new VELTATRA.ESRoleRepo();
        repo.Connect(st);
        var r = new GARNEDOR.VeltaTra.ESRole { Name = "Pilots" };
        r.Users.Add(new GARNEDOR.VeltaTra.ESRoleUser { UserId = 2 });
        Assert.True(repo.Save(r), repo.ErrDescription);
        repo = new VELTATRA.ESRoleRepo();
        repo.Connect(st);
        var first = repo._GetOne(true);
        Assert.NotEqual(r.Id, first.Id);
        Assert.DoesNotContain(first.Users, u => u.UserId == 2);
    }
}
