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
}
