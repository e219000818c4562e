/*
 * Holds one NFS server: its address, port, description and Windows account. ServerId_0 and
 * ServerName_0 keep the original key values that the repository uses to choose update or insert.
 * Two helpers pass a password and the class's constant key to DBHelper's SM4 encrypt and decrypt
 * calls.
 */
using CLDBCommon;

/// <summary>
/// ES NFS 服务实体。
/// </summary>
public class cNFSServer : BOItem
{
	private const string cstWinUserPwdKey = "<WIN_USER_PWD_KEY>";
	#region "construct function"
	/// <summary>
	/// 构造函数。
	/// </summary>
	public cNFSServer()
	{
		// Starting with ServerId_0 = 0 makes NFSServerRepo.Save insert a new entity rather than
		// update it. The empty strings keep the string fields from being null.
		this.ServerId = 0;
		this.ServerId_0 = 0;
		this.ServerName = "";
		this.ServerName_0 = "";
		this.Ip = "";
		this.Port = 0;
		this.ServerDesc = "";
		this.WinUser = "";
		this.WinUserPwd = "";
	}
	#endregion

	#region "Properties"
	public int ServerId { get; set; }
	/// <summary>
	/// Set by NFSServerRepo._GetBO from the loaded row; 0 means the entity has not been loaded from
	/// the database.
	/// </summary>
	internal int ServerId_0 { get; set; }
	public string ServerName { get; set; }
	internal string ServerName_0 { get; set; }
	public string Ip { get; set; }
	public int Port { get; set; }
	public string ServerDesc { get; set; }
	// CreTime: has been included in CommonFlds() already;
	public string WinUser { get; set; }
	public string WinUserPwd { get; set; }
	// UpdTime: has been included in CommonFlds() already;
	#endregion
	#region "AfterSave_"
	internal override void AfterSave_()
	{
	}
	#endregion

	public string EncrpytWinUserPwd(string pwd)
	{
		// The same constant key is used in both directions, so text produced here is what
		// DecrpytWinUserPwd is given to read it back.
		return DBHelper.EncryptSM4(pwd , cNFSServer.cstWinUserPwdKey);
	}

	public string DecrpytWinUserPwd(string pwd)
	{
		return DBHelper.DecryptSM4(pwd, cNFSServer.cstWinUserPwdKey);
	}
}
