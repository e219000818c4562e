/*
 * Maps rows of the ES_NFSServer table to cNFSServer objects and back, and answers the queries and
 * updates the program makes on them. Init_ declares the main table, its alternate key and three
 * sub tables (folders linked by ServerId, applications, and a case-link set keyed by folder id)
 * that the later methods filter and read. Reads set a filter on a table, fetch rows, then _GetBO
 * copies a row into an object; writes go the other way through _SetBO before Update2DB or Add2DB.
 * Every method shares the one MainTable and its sub tables, so most of them start with
 * ClearValuesAndFilter to drop values and filters left by an earlier call. Failures are reported
 * through SetErr and a null or false result rather than an exception.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;

/// <summary>
/// ES NFS 服务仓储。
/// Repository是DDD架构中的一个概念。它封装了支持ES.NFSServer业务实体的数据访问的数据访问层。
/// 它的职责是包含云E签所有业务逻辑需要保存或读取数据库的代码。
/// </summary>
public class NFSServerRepo : BOSet
{
	#region "construct function"
	/// <summary>
	/// 构造函数。。
	/// </summary>
	public NFSServerRepo()
	{
		// Init_ must run before any query, because every method here looks tables and fields up by
		// the names it registers.
		Init_();
	}
	#endregion

	#region "Connect"
	/// <summary>
	/// 使用本地数据库或另一SQL Server数据库进行数据操作.
	/// </summary>
	/// <param name="st">本地数据库或另一SQLServer数据库。</param>
	/// <param name="otherDB">使用的数据库名，仅当ConnectToUse=EnumConnectWhich.OtherDB时有用。</param>
	/// <param name="localDbKey">(=2000.09.07)用以为一个本地数据库表(即一个sqlite数据库文件)加个标识,以区分同名表。</param>
	public void Connect(CESTypeConnState st, string otherDB="" ,string localDbKey="")
	{
		base.Connect(st, otherDB, "");
	}
	#endregion

	#region "Init_"
	/// <summary>
	/// 初始化Repo。。
	/// 注:1、自FormatCollDefSubs_()之前的语句可由《业务实体管理器》生成。
	///    2、但当更改了业务实体管理器中之表结构时，应手工比较修改本函数。
	///    3、注意FormatCollDefSubs_()是CollectionOfBOSet.cs中实现的，其它是BOSet.cs中实现的。
	///    4、其它改动应写在FormatCollDefSubs_()之后。
	/// </summary>
	protected override void Init_()
	{
		// ES_NFSServer is the main table; the AddFldInMain calls below declare its columns with
		// their types and lengths, and only ServerId is marked as primary key.
		base.SetMainTable("ES_NFSServer", "", "", 
		"", "", "");
		// For new rows, Save takes this key value from DBHelper.GetSysId rather than from the
		// caller.
		AddFldInMain("ServerId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:true, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("ServerName", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("Ip", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("Port", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("ServerDesc", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("CreTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("WinUser", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("WinUserPwd", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);
		AddFldInMain("UpdTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", 
		 "", 0, false, true, "", false, false, false);

		// ServerName is registered as an alternate key with the number 0, the same number
		// CheckUnique later passes to MainTable.CheckUnique.
		MainTable.AddAk("ServerName", 0);
		// The folder sub table is declared one-to-many; CanDelete filters it by ServerId and
		// UseFor and reads FolderId and AppId from it.
		AddSubTable("ES_NFSFolder", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_NFSFolder", "FolderId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:true, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "AppId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "IsHostDir", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "ServerId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "FolderName", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "FolderDesc", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "Path", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "UseFor", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "DftAttSpace", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "HostDirId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_NFSFolder", "UpdTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		// Links ES_NFSFolder.ServerId to the main table's ServerId, with cascade given as the
		// first delete action.
		AddFk("ES_NFSFolder", "ServerId", "ServerId", Enum_DelAction.cascade, Enum_DelAction.none);

		// ES_Application rows carry a Db column; GetAllAppsServers reads it as the database to
		// switch to, and CanDelete only checks folders whose application has a non-empty Db.
		AddSubTable("ES_Application", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
		AddFldInSub("ES_Application", "AppId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:true, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "AppName", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "Alias", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "Db", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "DbPath", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "CreTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "NFSEnable", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "NFSMenuEnable", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "saveFileInNFS", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "multiPwd", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_Application", "maxUn", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		
		// CanDelete only ever filters this set by NfsFolderId to see whether any row still points
		// at a folder.
		AddSubTable("ES_v_CaseLink_CasePic_RcAdd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RcId", ESDataTypes.VarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, isPk:true, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
		AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "NfsFolderId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk:false, sysIdName:CESEnum_SysId.none , isReadonly:false, fldExpr:"", blobIsFile:true, 
		 "", false, false, false, false);
	}
	#endregion

	#region "_GetBO"
	/// <summary>
	/// 将Table中第index行数据拷贝到BO上。
	/// </summary>
	/// <param name="index">Table的行号.</param>
	private cNFSServer _GetBO(int index=0 )
	{
		// ExistsInDB is set to true here, so an object read through this method goes down the
		// update branch in Save.
		cNFSServer server = new cNFSServer() { ExistsInDB = true, ServerId = MainTable.GetFldValue<int>("ServerId", index) } ;
		
		// ServerId_0 keeps the key as loaded; _SetBO passes it as the original value, and a
		// non-zero value selects the update branch for CreTime.
		server.ServerId_0 = server.ServerId;
		server.ServerName = MainTable.GetFldValue<string>("ServerName", index);
		server.Ip = MainTable.GetFldValue<string>("Ip", index);
		server.Port = MainTable.GetFldValue<int>("Port", index);
		server.ServerDesc = MainTable.GetFldValue<string>("ServerDesc", index);
		server.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
		server.WinUser = MainTable.GetFldValue<string>("WinUser", index);
		server.WinUserPwd = MainTable.GetFldValue<string>("WinUserPwd", index);
		
		return server;
	}
	#endregion

	#region "_SetBO"
	/// <summary>
	/// 将_SetBO中的值更新到Table中。服务端内部版本。
	/// </summary>
	/// <param name="x">ES.NFSServer的实体对象.</param>
	/// <param name="index">Table中的行号.</param>
	private void _SetBO(cNFSServer x, int index=0)
	{
		// ServerId and ServerName are written with both the current and the original value, while
		// the remaining fields pass only the new value.
		MainTable.SetFldValue("ServerId", x.ServerId, x.ServerId_0, index);
		MainTable.SetFldValue("ServerName", x.ServerName, x.ServerName_0, index);
		MainTable.SetFldValue("Ip", x.Ip, index);
		MainTable.SetFldValue("Port", x.Port, index);
		MainTable.SetFldValue("ServerDesc", x.ServerDesc, index);
		// Example: an object loaded with ServerId 7 keeps its own CreTime, while a new object with
		// ServerId_0 of 0 gets the creation time from the database clock instead.
		if (x.ServerId_0 != 0) {  // update
			MainTable.SetFldValue("CreTime", x.CreTime, index);
		} else { 
		// add
			DateTime dtSvr = DateTime.MinValue, dtSys = DateTime.MinValue;
			// Only dtSys is written to the row; dtSvr is filled but not used here.
			DBHelper.GetSysDate(m_oDba, ref dtSvr, ref dtSys);  // 获取Sqlserver的系统时间(sqlite将返回本机时间)，以保持与SqlServer一致；
			MainTable.SetFldValue("CreTime", dtSys, index);
		}
		MainTable.SetFldValue("WinUser", x.WinUser, index);
		MainTable.SetFldValue("WinUserPwd", x.WinUserPwd, index);
	}
	#endregion

	#region "GetOne"
	/// <summary>
	/// Reads one server by key inside a transaction; it returns null on error with the error set, a
	/// new empty cNFSServer when no row matches, and otherwise row 0.
	/// </summary>
	public cNFSServer GetOne(int serverId)
	{
		bool bTrans = false;
		try
		{
		ClearValuesAndFilter();
		this.BeginTrans(ref bTrans);
		MainTable.SetFilter("ServerId", serverId);
		if (!MainTable.GetOne(""))
		{
			SetErr(MainTable.ErrInfo);
			return null;
		}
		// A failed commit also yields null, even though the row was already read.
		if (!this.CommitTrans(ref bTrans))
			return null;
		// Returning a fresh object instead of null keeps null meaning only that an error occurred.
		if (MainTable.RecordNum <= 0)
			return new cNFSServer();
		return _GetBO() ;
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
		finally
		{
			// EndTrans runs on every path, including the early returns and the catch, with the
			// flag that BeginTrans set.
			this.EndTrans(bTrans);
		}
	}

	/// <summary>
	/// Same lookup as the key overload but by ServerName and without a transaction; its null,
	/// empty-object and row-0 results mean the same.
	/// </summary>
	public cNFSServer GetOne(string serverName)
	{
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("ServerName", serverName);
			if (!MainTable.GetOne(""))
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
			if (MainTable.RecordNum <= 0)
				return new cNFSServer();
			return _GetBO();
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
	}
	#endregion

	#region "Save"
	/// <summary>
	/// Inserts or updates one server in a transaction: an object that came from the database or has
	/// a non-zero ServerId_0 is updated, anything else gets a new key and is added.
	/// </summary>
	public bool Save(cNFSServer server)
	{
		bool bTrans = false;
		try
		{
			ClearValuesAndFilter();
			this.BeginTrans(ref bTrans);
			if (server.ExistsInDB || server.ServerId_0 != 0)
			{
				_SetBO(server);
				if (!MainTable.Update2DB(index:-1))
					ThrowError(MainTable.ErrInfo);
			}
			else
			{
				// The new key is assigned before _SetBO so that the added row and the caller's
				// object both carry it.
				int serverId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdNFSServerId,n:1);
				server.ServerId = serverId;
				_SetBO(server);
				if (!MainTable.Add2DB(-1, "", true, -1, false, true))
					ThrowError(MainTable.ErrInfo);
			}
			// ThrowError on either branch jumps to the catch, which records the exception and
			// returns false, and finally still ends the transaction.
			return this.CommitTrans(ref bTrans);
		}
		catch (Exception ex)
		{
			SetErr(ex);
			return false;
		}
		finally
		{
			this.EndTrans(bTrans);
		}
	}
	#endregion

	#region "CanDelete"
	/// <summary>
	/// Checks whether a server still has folders in use: folders with UseFor 0 are ignored, and for
	/// the others the check only applies when their application has a Db. Example: server 3 has
	/// folder 10 with UseFor 0 and folder 11 with UseFor 2 and AppId 5; folder 10 is skipped, and
	/// if app 5 has a Db and a case-link row has NfsFolderId 11, the result is false with error
	/// 42210.
	/// </summary>
	public bool CanDelete(int serverId)
	{
		try
		{
			ClearValuesAndFilter();
			BOTable atFolder = SubTable("ES_NFSFolder");
			atFolder.SetFilter("ServerId", serverId);
			atFolder.SetFilter("UseFor", 0, "<>");
			if (!atFolder.GetList(true, "FolderId,AppId"))
			{
				SetErr(MainTable.ErrInfo);
				return false;
			}
			// A server with no folders in use can be deleted without looking at applications.
			if (atFolder.RecordNum == 0)
				return true;
			BOTable app = SubTable("ES_Application");
			BOTable caseLink = SubTable("ES_v_CaseLink_CasePic_RcAdd");
			// Each folder row gets its own filters on the application and case-link tables before
			// GetOne, and the first folder that is still referenced stops the loop.
			for (int i = 0; i < atFolder.RecordNum; i++)
			{
				app.SetFilter("AppId", atFolder.GetFldValue<int>("AppId", i));
				if (!app.GetOne("Db"))
				{
					SetErr(app.ErrInfo);
					return false;
				}
				// An application with a null or empty Db is skipped, so its folders never block
				// deletion.
				if (!String.IsNullOrEmpty(app.GetFldValue<string>("Db", 0)))
				{
					caseLink.SetFilter("NfsFolderId", atFolder.GetFldValue<int>("FolderId", i));
					if (!caseLink.GetOne("NfsFolderId"))
					{
						SetErr(caseLink.ErrInfo);
						return false;
					}
					if (caseLink.RecordNum > 0)
					{
						// Sets error number 42210 and returns false as soon as one referencing row
						// is found.
						SetErr(42210);
						return false;
					}
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.CanDelete:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}
	#endregion

	#region "Delete"
	/// <summary>
	/// Puts the key into the cleared main table and leaves the removal to the inherited Delete; it
	/// does not call CanDelete itself.
	/// </summary>
	public bool Delete(int id)
	{
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFldValue("ServerId", id);
			return Delete();
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}
	#endregion

	#region "CheckUnique"
	/// <summary>
	/// Unlike most methods here it does not clear earlier values first; it sets ServerName with its
	/// original value and checks it against alternate key 0.
	/// </summary>
	public bool CheckUnique(cNFSServer server)
	{
		try
		{
			MainTable.SetFldValue("ServerName", server.ServerName, server.ServerName_0);
			bool isOk = MainTable.CheckUnique(0);
			if(!isOk)
				SetErr(MainTable.ErrInfo);
			return isOk;
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}
	#endregion

	#region "GetAllAppsServers"
	/// <summary>
	/// 获取多租户NFS中所有ES实例的NFS服务;
	/// </summary>
	public cNFSServers GetAllAppsServers()
	{

		// The connection's database is switched per tenant below and is put back in finally, even
		// on error, with the main table's connection.
		string dbKeepCurr = this.m_oConnState.db;
		try
		{
			Dictionary<string, string> dic = new Dictionary<string, string>();
			cNFSServers servers = new cNFSServers();
			cNFSServer server;
			// 获取所有租户的ES库名
			BOTable atApp = SubTable("ES_Application");
			if (!atApp.GetList())
			{
				SetErr(atApp.ErrInfo);
				return null;
			}
			for (int i = 0; i < atApp.RecordNum; i++)
			{
				// This writes into the shared connection state, which is why the original database
				// name is saved above and put back in finally.
				m_oConnState.db = atApp.GetFldValue<string>("Db", i);
				MainTable.Connect(m_oConnState);
				if (!MainTable.GetList())
				{
					SetErr(MainTable.ErrInfo);
					return null;
				}
				for (int j = 0; j < MainTable.RecordNum; j++)
				{
					server = _GetBO(j);
					// The dictionary is used only as a set of names already taken; a null
					// ServerName would make ContainsKey throw, which the catch turns into a null
					// result.
					if (!dic.ContainsKey(server.ServerName))
					{
						dic.Add(server.ServerName, server.ServerName);
						servers.Add(server);
					}
				}
			}
			return servers;
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.GetAllAppsServers:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
		finally
		{
			m_oConnState.db = dbKeepCurr;
			MainTable.JoinTrans(this);
		}
	}
	#endregion

	#region "GetAll"
	/// <summary>
	/// Lists every row of the main table in table order; unlike most methods here it does not call
	/// ClearValuesAndFilter first.
	/// </summary>
	public cNFSServers GetAll()
	{
		try
		{
			if (!MainTable.GetList())
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
			cNFSServers links = new cNFSServers();
			for (int i = 0; i < MainTable.RecordNum; i++)
			{
				links.Add(_GetBO(i));
			}
			return links;
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
	}
	#endregion

	#region "UpdateHostInfo"
	/// <summary>
	/// 更新假NFS服务器信息，这是系统内置的假服务器，主要是为了使用原NFS文件管理机制;
	/// </summary>
	public bool UpdateHostInfo(string ip, string port, string winUser, string winUserPwd)
	{
		// Writes the same Ip, Port, WinUser and WinUserPwd into every server row in one
		// transaction; no filter is set, so every row that GetList returns is updated.
		bool ifTrans = false;

		try
		{
			BeginTrans(ref ifTrans);
			ClearValuesAndFilter();
			// Only ServerId is fetched, which is enough to give the later update a key for each
			// row.
			if (!MainTable.GetList(false, "ServerId"))
			{
				ThrowError(MainTable.ErrInfo);
			}
			for (int i = 0; i < MainTable.RecordNum; i++)
			{

				MainTable.SetFldValue("Ip", ip, i);
				MainTable.SetFldValue("Port", port, i);
				MainTable.SetFldValue("WinUser", winUser, i);
				MainTable.SetFldValue("WinUserPwd", winUserPwd, i);
			}
			// The update is keyed by ServerId and limited to the four listed columns, so the other
			// columns of each row are left as they are.
			if (!MainTable.Update2DB(-1, "ServerId", "Ip,Port,WinUser,WinUserPwd")) {
				ThrowError(MainTable.ErrInfo);
			}
			return CommitTrans(ref ifTrans);
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.UpdateHostInfo:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(ifTrans);
		}
	}

	/// <summary>
	/// Same pattern as UpdateHostInfo but changes only WinUserPwd in every row, in one transaction.
	/// </summary>
	public bool UpdatePwd(string winUserPwd)
	{
		bool ifTrans = false;

		try
		{
			BeginTrans(ref ifTrans);
			ClearValuesAndFilter();
			if (!MainTable.GetList(false, "ServerId"))
			{
				ThrowError(MainTable.ErrInfo);
			}
			for (int i = 0; i < MainTable.RecordNum; i++)
			{
				MainTable.SetFldValue("WinUserPwd", winUserPwd, i);
			}
			// Keyed by ServerId and limited to the WinUserPwd column; a failure is thrown into the
			// catch and the transaction is ended in finally.
			if (!MainTable.Update2DB(-1, "ServerId", "WinUserPwd"))
			{
				ThrowError(MainTable.ErrInfo);
			}
			return CommitTrans(ref ifTrans);
		}
		catch (Exception ex)
		{
			SetErr("Error in NFSServerRepo.UpdatePwd:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(ifTrans);
		}
	}
	#endregion
}
