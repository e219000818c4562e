using CLDBCommon;

/// <summary>
/// ES NFS 服务集合。
/// </summary>
public class cNFSServers : BOList<cNFSServer>
{
	#region "construct function"
	/// <summary>
	/// 构造函数。
	/// </summary>
	public cNFSServers()
	{
	}
	#endregion
}
