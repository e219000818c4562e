/*
 * Holds one account record with an id string, a stored password value and its type, a user type,
 * an app id and a linked user id. CheckPwd verifies a supplied password against the stored value
 * through ESUser1._VerifyPwd, and ESImUsers is a list of these records.
 */
using CLDBCommon;
using ESBasic;


public class ESImUser : BOItem
{
    public string ImId="";
    public string Pwd_md5 = "";
    internal CESEnum_PwdType PwdType { get; set; }
    public int UType = 0;
    public int AppId=0;
    public int ESUserId=0;
    public ESImUser() 
        : base()
    {
    }

    public bool CheckPwd(string pwdUser)
    {
        return ESUser1._VerifyPwd(pwdUser, this.Pwd_md5, this.PwdType);
    }

    internal override void AfterSave_()
    {
    }
}

public class ESImUsers : BOList<ESImUser>
{
    public ESImUsers()
    {
    }
}
