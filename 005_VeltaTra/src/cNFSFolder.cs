using System.Data.Common;
using System.IO;
using System.IO.Compression;

    /// <summary>
	/// 文件系统目录查询过滤类。
	/// </summary>
	public class CESType_FolderFilter
	{
		/// <summary>
		/// 服务器编号。
		/// </summary>
		public int ServerId { get; set; }

		/// <summary>
		/// 服务器名称
		/// </summary>
		public string ServerName { get; set; }
	
		/// <summary>
		/// 指定的目录名称不取。
		/// </summary>
		public string ExceptNames { get; set; }

		/// <summary>
		/// true：停用的目录也取；false：仅正常使用的目录。
		/// </summary>
		public bool NoUse { get; set; }

		/// <summary>
		/// 为true，查找所有的宿主目录；false查找useFor为主客户端同步目录的所有目录
		/// </summary>
		public bool IsHostDir { get; set; }
		
		/// <summary>
		/// 应用编号
		/// </summary>
		public int AppId { get; set; }
		
	}

/// <summary>
	/// 板块类。
	/// </summary>
	public class cNFSFolder : BOItem
	{
		public cNFSFolder()
		{
			//进行数值初始化
			FolderId = 0;
			// The _0 properties are internal companions of FolderId, ServerId and Path and are set
			// apart from the public values.
			FolderId_0 = 0;
			IsHostDir = false;
			ServerId = 0;
			FolderName = "";
			Path = "";
			Path_0 = "";
			State = 0;
			AppId = 0;
			UseFor = 0;
			DftAttSpace = false;
			ServerName = "";
			Desc = "";
			Ip="";
			Port=0;
			HostDirId=0;
			WinUser="";
			WinUserPwd="";
		}

		/// <summary>
		/// 目录编号主键
		/// </summary>
		public int FolderId { get; set; }
	
		internal int FolderId_0 { get; set; }
	
		
		/// <summary>
		/// true:宿主目录；false:客户端同步目录
		/// </summary>
		public bool IsHostDir { get; set; }
	
		
		/// <summary>
		/// 服务器编号。
		/// </summary>
		public int ServerId { get; set; }
		internal int ServerId_0 { get; set; }

		
		/// <summary>
		/// 服务器名称
		/// </summary>
		public string ServerName { get; set; }

		
		/// <summary>
		/// 板块名称
		/// </summary>
		public string FolderName { get; set; }

		
		/// <summary>
		/// 服务器上目录路径
		/// </summary>
		public string Path { get; set; }

		internal string Path_0 { get; set; }

		
		/// <summary>
		/// 停用/启用状态0：正常；1：停用.
		/// </summary>
		public int State { get; set; }

		
		/// <summary>
		/// 应用编号
		/// </summary>
		public int AppId { get; set; }

		
		/// <summary>
		/// 目录用途，即关联的应用是用于主客户端同步吗？
		/// </summary>
		public int UseFor { get; set; }

		
		/// <summary>
		/// 存放附件是勾选
		/// </summary>
		public bool DftAttSpace { get; set; }
		
		/// <summary>
		/// 原目录描述信息
		/// </summary>
		public string Desc { get; set; }

		/// <summary>
		/// 原目录ip地址
		/// </summary>
		public string Ip { get; set; }

		/// <summary>
		/// 原目录端口
		/// </summary>
		public int Port { get; set; }
		
		/// <summary>
		/// 原目录HostDir
		/// </summary>
		public int HostDirId { get; set; }
		
		/// <summary>
		/// 原目录宿主机用户
		/// </summary>
		public string WinUser { get; set; }
		/// <summary>
		/// 原目录宿主机用户密码
		/// </summary>
		public string WinUserPwd { get; set; }
		/// <summary>
		/// Decrypts WinUserPwd on every read, using a new cNFSServer each time. The decrypted value
		/// is never stored.
		/// </summary>
		public string WinUserPwdDecrypted
		{
			get
			{
				cNFSServer oServer = new cNFSServer();
				return oServer.DecrpytWinUserPwd(WinUserPwd);
			}
		}
		/// <summary>
		/// 目录应用的访问控制列表
		/// </summary>
		public cNFSFolderAcl Acl = new cNFSFolderAcl();
	
		/// <summary>
		/// No extra work after saving.
		/// </summary>
		internal override void AfterSave_()
		{
			
		}
	
	}

	/// <summary>
	/// 目录BOList
	/// </summary>
	public class cNFSFolders : BOList<cNFSFolder>
	{
		public cNFSFolders()
		{}
	}
