/*
 * Defines plain permission holders for folders: cNFSFolderAci ties one folder to a user, role or
 * department scope with eight bool flags for directory and file actions, cNFSAci holds only those
 * flags, and cNFSFolderAcl is a list of the per-folder entries.
 */
using System.Collections.Generic;




public class cNFSFolderAci 
{

	public cNFSFolderAci()
	{}

	public int AuthId;
	public int AuthType;
	public int UserId;
	public string UserName="";
	public int RoleId;
	public string RoleName="";
	public int DeptScope;
	public string DeptIds="";
	public string DeptNames="";
	public int FolderId;
	public bool CreDir;
	public bool DelDir;
	public bool RenameDir;
	public bool CreFile;
	public bool UpdFile;
	public bool DelFile;
	public bool DownLoadFile;
	public bool ListSub;
}

/// <summary>
/// 文件和目录的ACL：是所有该目录、文件上ACI的集合
/// </summary>
public class cNFSAci 
{

	public cNFSAci()
	{}

	public bool CreDir;
	public bool DelDir;
	public bool RenameDir;
	public bool CreFile;
	public bool UpdFile;
	public bool DelFile;
	public bool DownLoadFile;
	public bool ListSub;
}

/// <summary>
/// 目录的ACL
/// </summary>
public class cNFSFolderAcl : List<cNFSFolderAci>
{

	public cNFSFolderAcl()
	{}

}
