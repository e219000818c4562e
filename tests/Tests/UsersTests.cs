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
