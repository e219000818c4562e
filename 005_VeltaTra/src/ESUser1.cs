/*
 * Holds one user's account record: profile fields, login restrictions and password material.
 * Assigning Pwd keeps the plain text and derives two SM4 ciphertexts under one key, an SM3 digest
 * in PwdInDB and an MD5 digest in PwdMd5SM4, and sets PwdType to SM3 then SM4. VerifyPwd checks
 * input against PwdInDB according to PwdType, so the two must always describe the same scheme.
 * AfterSave_ snapshots Id, Name and Login into their _0 copies.
 */
using System;

//用户定义
public class ESUser1 : BOItem
{
    #region 设置值
    /// <summary>
    /// Id_0, Name_0 and Login_0 hold the values as last saved; AfterSave_ refreshes them, so
    /// comparing them with Id, Name and Login shows what changed since the save.
    /// </summary>
    internal int Id_0 { get; set; }
	public int Id { get; set; }

	public CESEnum_UserType UType { get; set; }

	public bool BuiltIn { get; internal set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Name { get; set; }
    internal string Name_0 { get; set; }

    public string DispName { get; set; }

    public string Login { get; set; }
    internal string Login_0 { get; set; }

    internal const string cstKey_esUserPwd = "<PASSWORD_ENCRYPTION_KEY>";//加密key

	private string m_sPwdUser = "";
    /// <summary>
    /// Only the Pwd setter sets this true; assigning PwdInDB or PwdMd5SM4 directly leaves it as it
    /// was.
    /// </summary>
    internal bool PwdBeenSet = false;  //是否设置过密码
    internal DateTime PwdDate;

    internal CESEnum_PwdType PwdType { get; set; }  //密码类型

    private string m_sPwdInDB = "";
	internal string PwdInDB
    {
        get
        {
            return m_sPwdInDB;
        }
        set
        {
            m_sPwdInDB = value;
        }
    }

    private string m_sPwdMd5SM4 = "";
	public string PwdMd5SM4
    {
        get
        {
			return m_sPwdMd5SM4;
        }
        set
        {
			m_sPwdMd5SM4 = value;
        }
    }

	/// <summary>
	/// Returns the plain text last given to Pwd, or an empty string when Pwd was never assigned.
	/// </summary>
	internal string PwdOrigen
	{
		get
		{
			return m_sPwdUser;
		}
	}

	/// <summary>
	/// Write-only, so the plain text can be read back only through PwdOrigen.
	/// </summary>
	public string Pwd
    {
        set
        {
            //同时计算md5的SM4密文，以支持兼容
            m_sPwdUser = value;
            m_sPwdMd5SM4 = DBHelper.EncryptSM4(Pubfunc.MD5_Str(m_sPwdUser), cstKey_esUserPwd);
            m_sPwdInDB = DBHelper.EncryptSM4(DBHelper.SM3_Str(m_sPwdUser), cstKey_esUserPwd);
            PwdType = CESEnum_PwdType.IsSM3SM4;
            PwdBeenSet = true;
        }
    }

    public bool VerifyPwd(string pwd)
    {
        // Checks against the stored ciphertext and PwdType of this object, not against the plain
        // text held from Pwd.
        return _VerifyPwd(pwd, m_sPwdInDB, PwdType);
    }

    /// <summary>
    /// 校验密码
    /// </summary>
    /// <param name="inputPwd">输入的密码</param>
    /// <param name="pwdInDB">数据库中的密码</param>
    /// <param name="pwdType">密码的类型：md5，先md5再sm4，先sm3再sm4</param>
    /// <returns>true校验成功</returns>
    internal static bool _VerifyPwd(string inputPwd, string pwdInDB, CESEnum_PwdType pwdType)
    {
        bool ok = false;
        // An empty stored value accepts only an empty input, so a user with an empty password logs
        // in with none, and any typed password then fails.
        if (pwdInDB == "") return inputPwd == "";  //2024.8.22 如果用户设置为空密码，那么无密码也可以通过校验

        // The default type means PwdInDB is a bare MD5 digest compared directly; the other two
        // types first decrypt PwdInDB with the same key, then compare with the input's digest. Any
        // other type leaves ok false.
        if (pwdType == default(CESEnum_PwdType))
        {
            if (Pubfunc.MD5_Str(inputPwd) == pwdInDB)
            {
                ok = true;
            }
        }
        else if (pwdType == CESEnum_PwdType.IsMd5SM4)
        {
            if (Pubfunc.MD5_Str(inputPwd) == DBHelper.DecryptSM4(pwdInDB, cstKey_esUserPwd))
            {
                ok = true;
            }
        }
        else if (pwdType == CESEnum_PwdType.IsSM3SM4)
        {
            if (DBHelper.SM3_Str(inputPwd) == DBHelper.DecryptSM4(pwdInDB, cstKey_esUserPwd))
            {
                ok = true;
            }
        }
        return ok;
    }

    public int AccState { get; set; }

	/// <summary>
	/// 自注册状态（0）
	/// 仅仅是签名证书之前可能输入的实名信息，并没有提交
	/// 待审批（1）
	/// 证书提交,但审批状态为未审批
	/// 注册审批中（2）
	/// 证书提交,但审批状态为审批中
	/// 注册已审批（3）
	/// 证书提交,但审批状态为审批成功
	/// </summary>
	public int RegState { get; set; }

	public string MobilePhone { get; set; }

    public string Domain { get; set; }

    public string LdDn { get; set; }

    /// <summary>
    /// 新登录时退出
    /// 独占应用
    /// ，
    /// 用于单例应用，比如打印服务
    /// </summary>
    public bool ExitOnNewLogin { get; set; }

    public string IpList { get; set; }

    public string MacList { get; set; }

    public bool SynLogin { get; set; }
    public bool SmsVerify { get; set; }

    #endregion
    public string Email { get; set; }

    public bool EmailVerify { get; set; }

    public bool UseOtpAuth { get; set; }

    public string OtpTokenId { get; set; }

    public int SleepMn { get; set; }

    public int LinkId { get; set; }

    #region 初始化

    public ESUser1()
    {
        Id = 0;
        Id_0 = 0;
        UType = CESEnum_UserType.General;
        BuiltIn = false;
        FirstName = "";
        LastName = "";
        Name = "";
        Name_0 = "";
        DispName = "";
        Login = "";
        Login_0 = "";
        MobilePhone = "";
        AccState = 0;
        Domain = "";
        LdDn = "";
        IpList = "";
        MacList = "";
        SynLogin = true;
        ExitOnNewLogin = false;

        SmsVerify = false;

        UseOtpAuth = false;
        OtpTokenId = "";
    }


    /// <summary>
    /// Runs after a save; marks the item as stored and copies the current key fields into their _0
    /// snapshots.
    /// </summary>
    internal override void  AfterSave_()
    {
        ExistsInDB = true;

        Id_0 = Id;
        Name_0 = Name;
        Login_0 = Login;
    }
    #endregion
}
