/*
 * Implements user-record operations over a main user table and its sub-tables: recent items, UI
 * refresh, manager scope, password checks and changes, department and role edits, options, unlock
 * and clear-password, uniqueness checks, registration and role lookup. Most reads follow one
 * pattern: clear the BOTable, set filters, call GetList or GetOne, then either read fields or hand
 * the loaded rows to a _GetBO_* mapper that fills an ESUser. Writes stage values with SetFldValue,
 * then run Update2DB, Add2DB or Delete between BeginTrans and CommitTrans, with EndTrans in
 * finally using the acTrans flag that BeginTrans set. Failures are mostly recorded with SetErr and
 * reported as a false, null or empty return rather than thrown.
 */
using Newtonsoft.Json;
using System;
using CLDBCommon;
using System.DirectoryServices.Protocols;
using NPOI.HPSF;
using System.Data.Common;
using System.Net.Mail;

	public partial class ESUserRepo : BOSet
	{
		#region 内置用户的获取
		/// <summary> 最近新建
		/// </summary>
		/// <param name="recentUseNum">0: 10</param>
		/// <param name="onlyWebFillable"></param>
		/// <returns></returns>
		public string GetRecentNewCase(int uId, int recentUseNum, bool onlyWebFillable)
		{
			ClearErr();
			// The user key is staged on the main table before the sub-table view is read.
			MainTable.SetFldValue("UserId", uId, uId, 0);
			BOTable t = SubTable("ES_v_RecentNewCase");
			t.ClearValuesAndFilter();
			t.SetFilter("UserId", uId, "=");
			if (onlyWebFillable)
			{
				t.SetFilter("WebFillable", 1, "=");
			}
			// The row cap falls back to 10 when recentUseNum is zero or negative, so 0 reads 10
			// rows and 25 reads 25. Rows come newest first by RecNo descending.
			if (!t.GetList(false, "", "RecNo desc", false, recentUseNum <= 0 ? 10 : recentUseNum))
			{
				throw new ESProgException(t.ErrDescription);
			}
			string casesJson = "";
			// The mapper reads the rows just loaded into ES_v_RecentNewCase and writes them into
			// casesJson, which starts empty.
			this._GetBO_RecentFillTmp(ref casesJson, 0);
			return casesJson;
		}
		#endregion 内置用户的获取

		#region 用户刷新和切换数据用户
		/// <summary>
		/// 刷新用户内部数据，如最近常用，快捷入口
		/// </summary>
		/// <param name="u"></param>
		/// <returns></returns>
		public bool RefreshUiCustom(ref ESUser u)
		{
			// Each of the three sub-table reads is followed by the mapper that consumes it, so the
			// order matters. A failure throws, is caught below, and returns false, which can leave
			// u filled with only the earlier parts.
			try
			{
				this.MainTable.SetFldValue("UserId", u.Id, u.Id, 0);

				BOTable t = this.SubTable("ES_v_RecentOpenTmp");
				t.ClearValuesAndFilter();
				t.SetFilter("UserId", u.Id, "=");
				// Recently opened items are capped at a fixed 10, unlike recent new cases, which
				// use the user's RecentUseNum option.
				if (!t.GetList(false, "", "RecNo desc", false, 10))
				{
					throw new ESProgException(t.ErrDescription);
				}
				this._GetBO_RecentOpenTmp(ref u);
				t = this.SubTable("ES_v_RecentNewCase");
				t.ClearValuesAndFilter();
				t.SetFilter("UserId", u.Id, "=");
				// This uses the same fallback as GetRecentNewCase: a RecentUseNum of 0 or less
				// becomes 10.
				if (!t.GetList(false, "", "RecNo desc", false, u.Options.RecentUseNum <= 0 ? 10 : u.Options.RecentUseNum))
				{
					throw new ESProgException(t.ErrDescription);
				}
				this._GetBO_RecentFillTmp(ref u);

				t = this.SubTable("ES_NewRepBar");
				t.ClearValuesAndFilter();
				t.SetFilter("UserId", u.Id, "=");
				// Shortcuts are read without a row cap, in RtNo order.
				if (!t.GetList(false, "", "RtNo"))
				{
					throw new ESProgException(t.ErrDescription);
				}
				this._GetBO_Shortcuts(ref u);

				return true;
			}
			catch (Exception ex)
			{
				this.SetErr(ex);
				return false;
			}
		}
		#endregion

		#region 最近打开---通过调用存储过程直接实现
		/// <summary>
		/// count大于recentUseNum时自动删除最早打开的
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="recType"></param>
		/// <param name="pk1"></param>
		/// <param name="recentUseNum"></param>
		/// <returns></returns>
		public bool SaveURecent(int userId, Enum_URecType recType, string pk1, int recentUseNum = 10)
		{
			// The call syntax depends on the database type: the default uses exec with bare
			// placeholders, Oracle gets a parenthesized argument list, and GaussDB uses call.
			string sql = "exec ES_p_SaveURecent ?,?,?,? ";
			if (this.m_oDba.DBMSType == CLDBCommon.DBMSTypes.orcl)
			{
				sql = "exec ES_p_SaveURecent (?,?,?,?) ";
			}
			else if (this.m_oDba.DBMSType == CLDBCommon.DBMSTypes.gaussdb)
			{
				sql = "call ES_p_SaveURecent (?,?,?,?) ";
			}
			// Parameters bind in placeholder order: userId, recType, pk1, recentUseNum. recType is
			// sent as the text of its integer value.
			cESParams sps = new cESParams();
			DBHelper.SetCol(ref sps, "userId", userId, ESDataTypes.fldtNumber);
			DBHelper.SetCol(ref sps, "recType", ((int)recType).ToString(), ESDataTypes.fldtChar);
			DBHelper.SetCol(ref sps, "pk1", pk1, ESDataTypes.fldtChar);
			DBHelper.SetCol(ref sps, "recentUseNum", recentUseNum, ESDataTypes.fldtNumber);

			// The statement is committed right away. The method returns true unless the call
			// throws, and exceptions reach the caller.
			this.m_oDba.ExecSqlOneTime(ref sql, sps);
			m_oDba.CommitTrans();

			return true;
		}

		/// <summary>
		/// 当前用户的最近常用的，规定类型的项目，用字符串拼接返回
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="recType"></param>
		/// <returns></returns>
		public string GetURecent(int userId, Enum_URecType recType)
		{
			// Pk1 values are joined with commas in RecNo-descending order. For example, rows "A",
			// "B" and "C" give "A,B,C". A query error and an empty result both return "", but only
			// the error sets ErrInfo.
			string stReturn = "";
			BOTable t = this.SubTable("ES_URecent");
			t.ClearValuesAndFilter();
			t.SetFilter("RecType", ((int)recType).ToString(), "=");
			t.SetFilter("UserId", userId, "=");
			if (!t.GetList(false, "Pk1", "RecNo desc"))
			{
				this.SetErr(t.ErrInfo);
				return "";
			}
			if (t.RecordNum == 0)
			{
				return "";
			}
			for (int i = 0; i < t.RecordNum; i++)
			{
				if (i > 0)
				{
					stReturn += ",";
				}
				stReturn += t.GetFldText("Pk1", i);
			}
			return stReturn;
		}
		#endregion

		#region 管理员属性和设置  User.ExtendedPropReset  ESUser.cs中紧跟大属性
		/// <summary>
		/// 用户管理员角色、部门、及其所管理的对象信息
		/// </summary>
		/// <returns></returns>
		public bool GetManager(ref ESUser u)
		{
			try
			{
				BOTable t = this.SubTable("ES_UserMgr");
				t.SetFilter("UserId", u.Id, "=");
				// A failed query reports error 1157, while a successful query that finds no
				// manager row reports 1112.
				if (!t.GetOne())
				{
					SetErr(1157);
					return false;
				}
				if (t.RecordNum == 0)
				{
					SetErr(1112);
					return false;
				}
				// The stored integer is cast straight to CESEnum_MgrType, then the role,
				// department and managed-user ids are copied.
				u.UserMgr.MgrType = (CESEnum_MgrType)t.GetFldValue<int>("MgrType");
				u.UserMgr.RoleId = t.GetFldValue<int>("RoleId");
				u.UserMgr.DeptId = t.GetFldValue<int>("DeptId");
				u.UserMgr.MgrId = t.GetFldValue<int>("MgrId");
				return true;
			}
			catch (System.Exception ex)
			{
				SetErr("Error in User.GetManager: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
		}
		/// <summary>
		/// 设置用户的管理范围
		/// </summary>
		/// <param name="dba"></param>
		/// <returns></returns>
		public bool SetManager(ESUser u, CLDBCommon.IDBAccessor dba = null)
		{
			bool acTrans = false;
			try
			{
				// Validation depends on the manager type: specificRD needs both RoleId and DeptId
				// to be non-zero, specificUser needs MgrId to be non-zero, and other types are
				// saved without checks.
				switch (u.UserMgr.MgrType)
				{
					case CESEnum_MgrType.specificRD:
						if (u.UserMgr.RoleId == 0)
						{
							throw new ESUserInputException(1114);
						}
						if (u.UserMgr.DeptId == 0)
						{
							throw new ESUserInputException(1115);
						}
						break;
					case CESEnum_MgrType.specificUser:
						if (u.UserMgr.MgrId == 0)
						{
							throw new ESUserInputException(1116);
						}
						break;
				}
				// When an accessor is passed, this repository joins that caller's transaction
				// before BeginTrans.
				if (dba != null)
				{
					this.JoinTrans(dba);
				}
				this.BeginTrans(ref acTrans);
				BOTable t = this.SubTable("ES_UserMgr");
				// Each field is staged on row 0 of ES_UserMgr, and Update2DB(-1, ...) writes the
				// staged rows.
				t.SetFldValue("UserId", u.Id, 0, false, null, Enum_FldValueState.normal, true, false, true);
				t.SetFldValue("MgrType", u.UserMgr.MgrType, 0, false, null, Enum_FldValueState.normal, true, false, true);
				t.SetFldValue("RoleId", u.UserMgr.RoleId, 0, false, null, Enum_FldValueState.normal, true, false, true);
				t.SetFldValue("DeptId", u.UserMgr.DeptId, 0, false, null, Enum_FldValueState.normal, true, false, true);
				t.SetFldValue("MgrId", u.UserMgr.MgrId, 0, false, null, Enum_FldValueState.normal, true, false, true);
				t.Update2DB(-1, "", "");
				// The action is logged only when no outer accessor was given.
				if (dba == null)
				{
					// Each non-zero id adds ",text", and the leading comma is then removed. For
					// example, RoleId 3, DeptId 0 and MgrId 7 give ",m1118,m1120", which becomes
					// "m1118,m1120".
					string fields = "";
					if (u.UserMgr.RoleId != 0)
					{
						fields = fields + "," + this.GetErrMsg(1118, new string[]
						{
						u.UserMgr.RoleId.ToString()
						});
					}
					if (u.UserMgr.DeptId != 0)
					{
						fields = fields + "," + this.GetErrMsg(1119, new string[]
						{
						u.UserMgr.DeptId.ToString()
						});
					}
					if (u.UserMgr.MgrId != 0)
					{
						fields = fields + "," + this.GetErrMsg(1120, new string[]
						{
						u.UserMgr.MgrId.ToString()
						});
					}
					if (fields != "")
					{
						fields = fields.Substring(1);
					}

					DBHelper.LogAction(new ESLogItem(this.GetErrMsg(1117, new string[0]), fields, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), this.m_oDba, this.m_oConnState);
				}
				// acTrans is passed to both CommitTrans and EndTrans, so finally acts on the same
				// transaction state that BeginTrans reported.
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr(ex);
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}
		#endregion 管理员属性和设置 ESUser.cs中紧跟大属性

		#region 设置密码
		#region --校验类-
		/// <summary>
		/// 验证输入密码正确
		/// </summary>
		/// <param name="pwdMd5"></param>
		/// <param name="userLogin"></param>
		/// <returns></returns>
		public bool CheckPwdMd5(string userLogin, string pwdMd5)
		{
			this.ClearValuesAndFilter();
			MainTable.SetFilter("UserLogin", userLogin, "=");
			// Only UserPwd, PwdType and P2 are loaded. A lookup failure is reported as error 1131.
			if (!MainTable.GetOne("UserPwd,PwdType,P2"))
			{
				this.SetErr(1131); //"用户登录名没找到！"
				return false;
			}
			string dbPwdMd5 = MainTable.GetFldText("UserPwd", 0);
			CESEnum_PwdType pwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", 0);
			// An empty stored password is compared as the MD5 of the empty string. Otherwise the
			// SM3SM4 type reads its value from P2 instead of UserPwd, and the chosen value is
			// SM4-decrypted before the exact string comparison with pwdMd5.
			if (dbPwdMd5 == "")
			{
				dbPwdMd5 = Pubfunc.MD5_Str("");
			}
			else
			{
				if (pwdType == CESEnum_PwdType.IsSM3SM4)
				{
					dbPwdMd5 = MainTable.GetFldText("P2", 0);
				}
				dbPwdMd5 = DBHelper.DecryptSM4(dbPwdMd5);
			}
			return (pwdMd5 == dbPwdMd5);
		}

		/// <summary> 验证明文密码
		/// </summary>
		/// <param name="pwd">明文密码</param>
		/// <returns>是否正确</returns>
		public bool CheckPwd1(string userLogin, string pwd)
		{
			this.ClearValuesAndFilter();
			MainTable.SetFilter("UserLogin", userLogin, "=");
			if (!MainTable.GetOne("UserPwd,PwdType"))
			{
				this.SetErr(1131);
				return false;
			}
			string dbPwdMd5 = MainTable.GetFldText("UserPwd", 0);
			CESEnum_PwdType pwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", 0);
			// The plain-text check is delegated to ESUser1._VerifyPwd, which takes the stored
			// value and its password type.
			return ESUser1._VerifyPwd(pwd, dbPwdMd5, pwdType);
		}
		/// <summary> 验证附加密码
		/// </summary>
		public bool CheckAddPwd(string userLogin, string pwd)
		{
			// A null input is treated as an empty password before verification.
			if (pwd == null)
			{
				pwd = "";
			}
			MainTable.SetFilter("UserLogin", userLogin, "=");
			if (!MainTable.GetOne("AddPwd,AddPwdType"))
			{
				this.SetErr(1131);
				return false;
			}
			// The additional password has its own value and type columns, AddPwd and AddPwdType,
			// separate from UserPwd and PwdType.
			string dbPwd = MainTable.GetFldText("AddPwd", 0);
			CESEnum_PwdType pwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("AddPwdType", 0);

			return ESUser1._VerifyPwd(pwd, dbPwd, pwdType);
		}

		/// <summary> 设置附加密码 密文
		/// </summary>
		public bool SetAddPwd(int userId, string pwd)
		{
			bool acTrans = false;
			try
			{
				MainTable.ClearValues();
				// The user id is set as both the new and the original value so that Update2DB can
				// locate the existing row.
				MainTable.SetFldValue("UserId", userId, userId, 0);
				// The password is SM3-hashed and then SM4-encrypted, and its type is set to
				// IsSM3SM4 to match, so CheckAddPwd can verify it later.
				MainTable.SetFldValue("AddPwd", DBHelper.EncryptSM4(DBHelper.SM3_Str(pwd), "<SM4_KEY>"), 0, false, null, Enum_FldValueState.normal, true, false, true);
				MainTable.SetFldValue("AddPwdType", (int)CESEnum_PwdType.IsSM3SM4, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.BeginTrans(ref acTrans);
				// Only the AddPwd and AddPwdType columns are written.
				if (!MainTable.Update2DB(-1, "", "AddPwd,AddPwdType"))
				{
					this.SetErr(MainTable.ErrInfo);
					return false;
				}
				return this.CommitTrans(ref acTrans); ;
			}
			catch (Exception ex)
			{
				// Exceptions are reported as error 1177, with the exception message as its
				// argument.
				this.SetErr(1177, CESEnum_ErrType.Undefined, new string[] { ex.Message });
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}
		#endregion --校验类-

		/// <summary>
		/// 部门变更
		/// </summary>
		/// <param name="newDeptId"></param>
		/// <param name="userIds">多个以","分割的ESUser.Id</param>
		/// <returns></returns>
		public bool ChgDept(int newDeptId, string userIds)
		{
			this.MainTable.ClearValues();
			// The ids are parsed before the try block, so a non-numeric entry throws straight to
			// the caller. Each id becomes row i of the main table, holding that user's key and the
			// new DeptId.
			string[] arrUId = userIds.Split(',');
			int uId = 0;
			for (int i = 0; i < arrUId.Length; i++)
			{
				uId = int.Parse(arrUId[i]);
				this.MainTable.SetFldValue("UserId", uId, uId, i);
				this.MainTable.SetFldValue("DeptId", newDeptId, i);
			}
			bool acTrans = false;
			try
			{
				this.BeginTrans(ref acTrans);
				// One update writes the DeptId column for every staged row, so all listed users
				// move together or not at all.
				if (!this.MainTable.Update2DB(-1, "", "DeptId"))
				{
					this.SetErr(MainTable.ErrInfo);
					this.RollbackTrans();
					return false;
				}
				if (!this.CommitTrans(ref acTrans))
				{
					this.SetErr(MainTable.ErrInfo);
					return false;
				}
				return true;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}

		/// <summary>
		/// 取得角色涉及的部门范围，当一个角色在多个部门涉及此角色时都取得，返回，应用于自动多角色带出
		/// 调后台功能，因此函数失取得的角色必须在actor(0,1,*)的第2字母为'*'，即只能取得新增的动态角色
		/// </summary>
		/// <param name="userIds">逗号分割的userId群</param>
		/// <param name="deptId">部门Id</param>
		/// <param name="roleNames">返回</param>
		/// <param name="roleIds">返回</param>
		public void RoleDeptScope(string userIds, int deptId, ref string roleNames, ref string roleIds)
		{
			// The first id sets an "in" filter and each later id is added to it. A call with an
			// empty userIds string makes int.Parse throw.
			string[] ids = userIds.Split(',');
			BOTable t = this.SubTable("ES_v_UserDeptShouldBe");
			t.ClearFilter();
			t.SetFilter("UserId", int.Parse(ids[0]), "in", null, false);
			for (int i = 1; i < ids.Length; i++)
			{
				t.AddValue2Filter("UserId", int.Parse(ids[i]));
			}
			// Rows are ordered by RoleId, so all rows for one role are adjacent. The loop below
			// relies on that to process roles as groups.
			if (!t.GetList(false, "", "RoleId"))
			{
				this.SetErr(t.ErrInfo);
				return;
			}
			if (t.RecordNum == 0)
			{
				return;
			}
			bool roleInDept = false;
			int tmpId = 0;
			int roleId = 0;
			string tmpName = "";
			string roleName = "";
			// A role is collected only when none of its rows has UserDeptIdShouldBe equal to
			// deptId. For example, with rows (5, dept 2), (5, dept 3) and (8, dept 4) and deptId
			// 3, role 5 is skipped and role 8 is added, giving roleIds "8".
			for (int i = 0; i < t.RecordNum; i++)
			{
				roleId = t.GetFldValue<int>("RoleId", i);
				roleName = t.GetFldValue<string>("RoleName", i);
				// A new role id closes the previous group: that role is appended if no match was
				// seen. The tmpId > 0 check skips the empty starting state.
				if (roleId != tmpId)
				{
					if (!roleInDept && tmpId > 0)
					{
						roleIds = roleIds + "," + tmpId.ToString();
						roleNames = roleNames + "," + tmpName;
					}
					roleInDept = false;
					tmpId = roleId;
					tmpName = roleName;
				}
				else if (roleInDept)
				{
					// Once a role has matched deptId, its remaining rows are skipped.
					continue;
				}
				if (t.GetFldValue<int>("UserDeptIdShouldBe", i) == deptId)
				{
					roleInDept = true;
				}
			}
			// The last group has no following row to close it, so it is flushed here.
			if (!roleInDept && tmpId > 0)
			{
				roleIds = roleIds + "," + tmpId.ToString();
				roleNames = roleNames + "," + tmpName;
			}
			// Entries were appended with a leading comma, which is removed here.
			if (roleIds != "")
			{
				roleIds = roleIds.Substring(1);
			}
			if (roleNames != "")
			{
				roleNames = roleNames.Substring(1);
			}
		}

		/// <summary>
		/// 删除角色
		/// </summary>
		/// <param name="sRoleIds">逗号分割的roleId群</param>
		/// <param name="sUserIds">逗号分割的userId群</param>
		public bool DelRole(string sRoleIds, string sUserIds)
		{
			bool acTrans = false;
			try
			{
				// The same role and user filters are built on both ES_UserRole and
				// ES_UserRole_Dept, so matching rows are removed from both tables.
				string[] roleIds = sRoleIds.Split(',');
				string[] userIds = sUserIds.Split(',');
				BOTable t = this.SubTable("ES_UserRole");
				t.ClearFilter();
				t.SetFilter("RoleId", int.Parse(roleIds[0]), "in", null, false);
				for (int i = 1; i < roleIds.Length; i++)
				{
					t.AddValue2Filter("RoleId", int.Parse(roleIds[i]));
				}
				t.SetFilter("UserId", int.Parse(userIds[0]), "=", null, false);
				for (int j = 1; j < userIds.Length; j++)
				{
					t.AddValue2Filter("UserId", int.Parse(userIds[j]));
				}

				BOTable t2 = this.SubTable("ES_UserRole_Dept");
				t2.ClearFilter();
				t2.SetFilter("RoleId", int.Parse(roleIds[0]), "in", null, false);
				for (int i = 1; i < roleIds.Length; i++)
				{
					t2.AddValue2Filter("RoleId", int.Parse(roleIds[i]));
				}
				t2.SetFilter("UserId", int.Parse(userIds[0]), "=", null, false);
				for (int j = 1; j < userIds.Length; j++)
				{
					t2.AddValue2Filter("UserId", int.Parse(userIds[j]));
				}
				this.BeginTrans(ref acTrans);

				// Both deletes run inside one transaction. Because of the || short-circuit, if the
				// first delete fails the second is not attempted, and the error is taken from t.
				if (!t.Delete(true) || !t2.Delete(true))
				{
					this.SetErr(t.ErrInfo);
					return false;
				}
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr(ex);
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}
		#endregion

		#region 管理员密码相关 
		public bool ResetAdminPwd(string dbPwd, string adminPwd)
		{
			try
			{
				// server.ini is read from the application base directory. The supplied database
				// password, encrypted by ini.EncryPwd, must connect to the ESSystem database
				// before anything changes.
				ServerIni ini = new ServerIni();
				ini.Read(AppDomain.CurrentDomain.BaseDirectory + "server.ini");

				string pwd = ini.EncryPwd(dbPwd);
				DBAgent dbAgent = new DBAgent();
				if (!dbAgent.CanConnect(ini.dbmsType, ini.dbServer, ini.dbPort, "ESSystem", ini.dbUid, pwd, true, ini.driverType, DBHelper.GetDBDriver(ini.dbmsType), "", "", ini.entryDb))
				{
					this.SetErr(dbAgent.ErrDesc, CESEnum_ErrType.Customed, "");
					return false;
				}
				// The password change runs with reset set to true for the login "Admin", so the
				// old password is not checked. A successful database connection is the only
				// precondition.
				return this.ChgPwd("", adminPwd, "Admin", null, true);
			}
			catch (System.Exception ex)
			{
				this.SetErr(ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
		}
		#endregion 管理员密码相关

		#region 用户个人设置
		#region --个人密码修改--
		/// <summary> 修改密码
		/// </summary>
		/// <param name="userLogin">当前用户登录名</param>
		/// <param name="oldPwd">原密码，不验证试置""</param>
		/// <param name="newPwd">新密码</param>
		/// <param name="dba"></param>
		/// <param name="reset">是否重置</param>
		/// <returns></returns>
		public bool ChgPwd(string oldPwd, string newPwd, string userLogin, CLDBCommon.IDBAccessor dba = null, bool reset = false)
		{
			bool AcTrans = false;
			// The current database name is saved so that finally can reconnect to it whenever a
			// linked user caused a switch to ESSystem.
			string curDbName = this.st.db;


			int lastLinkId = 0;
			try
			{
				this.ClearValues();
				this.MainTable.SetFilter("UserLogin", userLogin, "=");
				ESUser u = this.GetOne(userLogin, CESEnum_KeyName.esByNo);  //此版可能为全局用户
				if (u == null)
				{
					return false;
				}
				// The old password is verified only when reset is false, and a mismatch reports
				// error 1129.
				if (!reset && !u.VerifyPwd(oldPwd))  //管理员重置密码不验证旧密码  
				{
					this.SetErr(1129);
					return false;
				}
				lastLinkId = u.LinkId;
				// A user with LinkId above zero is reloaded from the ESSystem database, so the new
				// password is checked and stored against that record.
				if (u.LinkId > 0)
				{
					this.Connect(this.st, "ESSystem", "");
					u = this.GetOne(userLogin, CESEnum_KeyName.esByNo);
				}
				// _CheckPwd applies the password rules for this user id, and a rejected password
				// returns false with no writes.
				if (!this._CheckPwd(newPwd, u.Id))
				{
					return false;
				}
				lastLinkId = u.LinkId;
				if (u.LinkId > 0)
				{
					this.Connect(this.st, "ESSystem", "");
				}
				this.BeginTrans(ref AcTrans);
				// The stored values PwdInDB, PwdType and PwdMd5SM4 are read from u after Pwd is
				// assigned here.
				u.Pwd = newPwd;
				this.MainTable.SetFldValue("UserPwd", u.PwdInDB, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.MainTable.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.MainTable.SetFldValue("P2", u.PwdMd5SM4, 0, false, null, Enum_FldValueState.normal, true, false, true);
				// PwdDate is written as plain text, so the database's own current-time function is
				// stored rather than a client value.
				this.MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null, Enum_FldValueState.plainText, true, false, true);
				// Clearing AccessToken on each password change makes any stored OAuth token empty.
				this.MainTable.SetFldValue("AccessToken", "", 0, false, null, Enum_FldValueState.normal, true, false, true); //oauth 
				// A history row with the new stored password and its type is added.
				// CheckPwdOriginal looks for rows in this table.
				BOTable tHis = this.SubTable("ES_UserPwdHis");
				tHis.SetFldValue("UserId", u.Id, 0, false, null, Enum_FldValueState.normal, true, false, true);
				tHis.SetFldValue("Pwd", u.PwdInDB, 0, false, null, Enum_FldValueState.normal, true, false, true);
				tHis.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
				if (!this.MainTable.Update2DB(-1, "", "UserPwd,PwdType,P2,PwdDate,AccessToken"))
				{
					throw new ESDBException(this.MainTable.ErrDescription);
				}
				if (!tHis.Add2DB(-1, "UserId,Pwd,PwdType"))
				{
					throw new ESDBException(tHis.ErrDescription);
				}


				// For a linked user, the change is logged in the ESSystem system log with the
				// original database name, then synced from the global record to the app.
				if (u.LinkId > 0)
				{
					ESSysLogRepo l = new ESSysLogRepo();
					l.Connect(this.st, "ESSystem", "");
					l.Add(new ESLogItem(this.GetErrMsg(1130, new string[0]), curDbName + ": " + this.GetErrMsg(1130, new string[0]) + "[" + userLogin + "]", CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation, ""));
					this.SyncGlobalUserToApp(u, 0, false);
				}
				else
				{
					// For a local user, the Pwd and PwdType of the ES_ImUser row keyed by user id
					// and the current app id are updated.
					tHis = this.SubTable("ES_ImUser");
					tHis.ClearValues();
					tHis.SetFldValue("ESUserId", u.Id, u.Id, 0);
					tHis.SetFldValue("AppId", this.m_oConnState.loginInfo.appId, this.m_oConnState.loginInfo.appId, 0);
					tHis.SetFldValue("Pwd", u.PwdInDB, 0, false, null, Enum_FldValueState.normal, true, false, true);
					tHis.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
					if (!tHis.Update2DB(-1, "ESUserId,AppId", "Pwd,PwdType"))
					{
						throw new ESDBException(tHis.ErrDescription);
					}
					// If no user is logged in on this connection, as in the reset path, the
					// changed user's id, login and name are filled in so the log entry below has
					// an actor.
					if (this.m_oConnState.loginInfo.userId == 0)
					{
						this.m_oConnState.loginInfo.userId = u.Id;
						this.m_oConnState.loginInfo.userLogin = u.Login;
						this.m_oConnState.loginInfo.userName = u.Name;
					}
					DBHelper.LogAction(new ESLogItem(this.GetErrMsg(1130, new string[0]), this.GetErrMsg(1130, new string[0]), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), this.m_oDba, this.m_oConnState);
					this.SynchronousUserWhenAddUpdate(u, false, true, true);
				}
				return this.CommitTrans(ref AcTrans);
			}
			catch (Exception ex)
			{
				SetErr(ex);
				return false;
			}
			finally
			{
				this.EndTrans(AcTrans);
				// Runs after the transaction ends, reconnecting to the original database whenever
				// a switch to ESSystem may have happened.
				if (lastLinkId > 0)
				{
					this.Connect(st, curDbName, "");
				}
			}
		}
		#endregion --个人密码修改--

		#region --用户个人相关-
		/// <summary>
		/// 用户的选项属性
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		public CESType_UserOption GetOption(int userId)
		{
			this.ClearErr();
			this.ClearValuesAndFilter();
			string subTableNames = "ES_UserOption";
			this.MainTable.SetFilter("UserId", userId, "=");
			// Loads the user's main row together with the ES_UserOption sub-table, and returns
			// null when the load fails.
			if (!this.GetOne(true, subTableNames, "UserId"))
			{
				return null;
			}
			ESUser u = new ESUser();
			// A new ESUser serves only as the target for the mapper, and just its Options are
			// returned.
			this._GetBO_UserOption(ref u, 0);
			return u.Options;


		}

		/// <summary>
		/// 保存用户的选项属性
		/// </summary>
		public bool SetOption(CESType_UserOption uo, int userId)
		{
			bool acTrans = false;
			try
			{
				// _SetBO_Option stages the options into the ES_UserOption sub-table, which the
				// update below writes.
				this._SetBO_Option(uo, userId);
				this.BeginTrans(ref acTrans);
				BOTable tUserOpt = this.SubTable("ES_UserOption");
				if (!tUserOpt.Update2DB(-1, "", ""))
				{
					this.SetErr(tUserOpt.ErrInfo);
					return false;
				}
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr("Error in User.SetOption: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}

		/// <summary>
		/// 保存用户的个人快捷
		/// </summary>
		public bool SetShortcuts(string rtIds, int userId)
		{
			bool acTrans = false;
			try
			{
				// _SetBO_ShortCut stages the shortcut ids into the ES_NewRepBar sub-table before
				// UpdateSubTable writes it.
				this._SetBO_ShortCut(rtIds, userId);
				this.BeginTrans(ref acTrans);
				// An update failure returns false without committing, and finally hands acTrans to
				// EndTrans.
				if (!this.UpdateSubTable("ES_NewRepBar"))
				{
					return false;
				}
				DBHelper.LogAction(new ESLogItem(this.GetErrMsg(1152, new string[0]), this.GetErrMsg(1153, new string[]
				{
				userId.ToString()
				}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), this.m_oDba, this.m_oConnState);
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr("Error in User.SetShortCut: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}

		/// <summary>
		/// 服务器启动时设置在线，或用户退出时设置为非在线
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="colName"></param>
		/// <param name="colValue"></param>
		/// <returns></returns>
		public bool SetOnTime(int userId, string colName, int colValue)
		{
			bool acTrans = false;
			try
			{
				BOTable tUserOpt = this.SubTable("ES_UserOption");
				tUserOpt.ClearValues();
				// colName comes from the caller and names the single integer column written for
				// this user's ES_UserOption row.
				tUserOpt.SetFldValue("UserId", userId, userId, 0);
				tUserOpt.SetFldValue(colName, colValue, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.BeginTrans(ref acTrans);
				tUserOpt.Update2DB(-1, "", colName);

				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr("Error in User.SetOnTime: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}
		#endregion --用户个人相关-
		#endregion 用户个人设置

		#region 用户解锁,清除密码，设置显示字段，校验唯一性 
		#region --管理员处理用户-
		/// <summary>
		/// 主表中设置当前用户Id，已是此用户时不再清除
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="withOld">是否同时设置原值</param>
		private void _SetUserId(int userId, bool withOld = true)
		{
			// If the main table already holds exactly one row for this user, it is left alone, so
			// values staged by an earlier call are kept.
			if (this.MainTable.RecordNum == 1 && this.MainTable.GetFldValue<int>("UserId", 0) == userId)
			{
				return;
			}
			this.MainTable.ClearValues();
			// With withOld, the id is set as both the new and the original value so that the
			// update can locate the row. Without it, only the value is staged.
			if (withOld)
			{
				this.MainTable.SetFldValue("UserId", userId, userId, 0);
				return;
			}
			this.MainTable.SetFldValue("UserId", userId, 0, false, null, Enum_FldValueState.normal, true, false, true);
		}

		/// <summary>
		/// 由BOSetSSetting或User调用 BOTable里都是未见内容，设置前必须检查存在更新的内容，这里只添加解锁属性
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="userName"></param>
		/// <returns></returns>
		public bool UnlockUser(int userId, string userName = "")
		{
			bool acTrans = false;
			try
			{
				this._SetUserId(userId, true);
				// Unlocking sets AccState to 0 and LockDate to null, and only those two columns
				// are written.
				this.MainTable.SetFldValue("AccState", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.MainTable.SetFldValue("LockDate", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
				this.BeginTrans(ref acTrans);
				if (!this.MainTable.Update2DB(-1, "", "AccState,LockDate"))
				{
					return false;
				}
				// The log text uses userName when one is given and the numeric id otherwise.
				if (!this.LogAction(1146, this.GetErrMsg(1146, new string[]
				{
				(userName == "") ? userId.ToString() : userName
				}), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation, "", ""))
				{
					return false;
				}
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr("Error in User.UnlockUser: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}

		/// <summary>
		/// 清除用户的密码，原则上用户登录名不清，不应该改动登录名
		/// </summary>
		/// <param name="userName"></param>
		/// <param name="userId"></param>
		/// <returns></returns>
		public bool ClearPwd(int userId, string userName = "")
		{
			bool acTrans = false;
			try
			{
				this._SetUserId(userId, true);
				// The password, last login time and P2 are all set to null, and the login name is
				// left as it is.
				this.MainTable.SetFldValue("UserPwd", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
				this.MainTable.SetFldValue("LstLoginTime", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
				this.MainTable.SetFldValue("P2", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);

				this.BeginTrans(ref acTrans);
				if (!this.MainTable.Update2DB(-1, "", "UserPwd,LstLoginTime,P2"))
				{
					throw new ESDBException(this.MainTable.ErrDescription);
				}
				// The matching ES_ImUser row for the current app also has its Pwd set to null.
				BOTable tHis = this.SubTable("ES_ImUser");
				tHis.ClearValues();
				tHis.SetFldValue("ESUserId", userId, userId, 0);
				tHis.SetFldValue("AppId", this.m_oConnState.loginInfo.appId, this.m_oConnState.loginInfo.appId, 0);
				tHis.SetFldValue("Pwd", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
				if (!tHis.Update2DB(-1, "ESUserId,AppId", "Pwd"))
				{
					throw new ESDBException(tHis.ErrDescription);
				}
				if (!this.LogAction(1148, this.GetErrMsg(1149, new string[]
				{
				(userName == "") ? userId.ToString() : userName
				}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", ""))
				{
					return false;
				}
				// The user is reloaded after the update, and Pwd is set to empty before the sync
				// pushes the cleared password onward.
				ESUser u = this.GetOne(userId);
				u.Pwd = "";
				this.SynchronousUserWhenAddUpdate(u, false, true, true);
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex2)
			{
				this.SetErr("Error in User.ClearPwd: " + ex2.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}

		/// <summary>
		/// 修改用户的个人显示字段
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="showField"></param>
		/// <param name="userName"></param>
		/// <returns></returns>
		public bool SetShowField(int userId, string showField, string userName = "")
		{
			bool acTrans = false;
			try
			{
				// Only the ShowField column of the user's ES_UserOption row is written.
				BOTable tOpt = this.SubTable("ES_UserOption");
				tOpt.ClearValues();
				tOpt.SetFldValue("UserId", userId, userId, 0);
				tOpt.SetFldValue("ShowField", showField, 0, false, null, Enum_FldValueState.normal, true, false, true);
				this.BeginTrans(ref acTrans);
				if (!tOpt.Update2DB(-1, "", "ShowField"))
				{
					this.SetErr(tOpt.ErrInfo);
					return false;
				}
				return this.CommitTrans(ref acTrans);
			}
			catch (Exception ex)
			{
				this.SetErr("Error in User.SetShowField: " + ex.Message, CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				this.EndTrans(acTrans);
			}
		}
		#endregion --管理员处理用户-


		/// <summary>
		/// 验证用户登录名或姓名的唯一性
		/// </summary>
		/// <param name="u">ESUser</param>
		/// <param name="msg">out</param>
		/// <returns></returns>
		public bool CheckUnique(ESUser u, ref string msg)
		{
			this.ClearValues();
			// _SetBO stages u on main-table row 0, and CheckUnique tests that row. On a conflict,
			// msg receives the table's error description.
			this._SetBO(u, false, false, 0, false, false);
			bool isUnique = this.MainTable.CheckUnique(0, true);
			if (!isUnique)
			{
				msg = this.MainTable.ErrDescription;
			}
			return isUnique;
		}
		#endregion 用户解锁,清除密码，设置显示字段，校验唯一性 

		#region --注册和通知
		/// <summary>
		/// 注册用户
		/// </summary>
		/// <param name="u">ESuser</param>
		/// <returns></returns>
		public bool Reg(ref ESUser u)
		{
			// A new registration is saved with RegState waiting and AccState 2.
			u.RegState = CESEnum_UserRegState.waiting;
			u.AccState = 2;

			ESAddPropSettingRepo apsR = new ESAddPropSettingRepo();
			apsR.Connect(this.st, "", "");
			int dt = 0;
			ESAddPropSettings aps = apsR.GetAll(ref dt);   //cached
			ESHomeRepo hr = new ESHomeRepo();
			hr.Connect(this.st, "", "");
			ESHome h = hr.GetOne();    //--cached
			// SynLogin and ExitOnNewLogin are copied from the home settings before the save.
			u.SynLogin = h.UiOption.SynLogin;
			u.ExitOnNewLogin = h.UiOption.ExitOnNewLogin;
			if (!this.Save(ref u, false, true, false, null, aps, false))
			{
				return false;
			}
			// The result of LogAction is not checked, so a successful save returns true even if
			// logging fails.
			this.LogAction(21200, this.GetErrMsg(21201, new string[]
			{
			u.Name
			}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true);
			this.RegNotify(u);
			return true;
		}

		/// <summary>
		/// 通知系统管理员及部门管理员请求注册
		/// </summary>
		/// <param name="u"></param>
		private void RegNotify(ESUser u)
		{
			ESSysSettingRepo r = new ESSysSettingRepo();
			r.Connect(this.st, "", "");
			// Notifications are sent only when the system settings enable Im.
			if (!r.GetOne().UseIm)
			{
				return;
			}
			ESUsers list = new ESUsers();
			// The user with id 1 is always the first recipient, and if that user does not exist,
			// no one is notified.
			ESUser onlyOne = this.GetOne(1);
			if (onlyOne == null)
			{
				return;
			}
			list.Add(onlyOne.Login, onlyOne, onlyOne.Id);
			// Recipients come from two queries on ES_v_UserRole: the Administrators role, and Dept
			// Admin for the registering user's department.
			BOTable t = this.SubTable("ES_v_UserRole");
			t.ClearValuesAndFilter();
			t.SetFilter("RoleName", "Administrators", "=");
			t.GetList(true, "UserId,UserName,UserLogin");
			t.ClearFilter();
			t.SetFilter("RoleName", "Dept Admin", "=");
			t.SetFilter("DeptId", u.DeptId, "=");
			t.GetList(true, "UserId,UserName,UserLogin", "", true);
			if (t.RecordNum > 0)
			{
				for (int i = 0; i < t.RecordNum; i++)
				{
					// Recipients are keyed by login, so a user found by both queries, or one who
					// is user 1, gets a single message.
					if (!list.ContainsKey(t.GetFldValue<string>("UserLogin", i)))
					{
						ESUser u2 = new ESUser();
						u2.Id = t.GetFldValue<int>("UserId", i);
						u2.Name = t.GetFldValue<string>("UserName", i);
						u2.Login = t.GetFldValue<string>("UserLogin", i);
						list.Add(u2.Login, u2, u2.Id);
					}
				}
			}
			ESImQ im = new ESImQ();
			im.Connect(this.st, "", "");
			string msg = this.GetErrMsg(21222, new string[]
			{
			u.Name
			});
			// All messages in one call share the same creation and send time, and are pushed to
			// clients with the regAudit source type.
			DateTime now = DateTime.Now;
			foreach (ESUser iu in list)
			{
				CESType_Im m = new CESType_Im();
				m.AppId = this.st.loginInfo.appId;
				m.ImBody = msg;
				m.TaskId = 0;
				m.UserId = iu.Id;
				m.UserName = iu.Name;
				m.UserLogin = iu.Login;
				m.CreTime = now;
				m.SendTime = now;
				m.SourceType = CESEnum_ImQSourceType.regAudit;
				m.Target = CESEnum_ImQTarget.client;
				m.FromDisp = "system";
				im.Push(m, true);
			}
		}
		#endregion --注册和通知
		#region User的其他方法
		/// <summary>
		/// 取得用户的各种角色
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		public ESUserRoles GetRoles(int userId)
		{
			// The role repository reuses this connection, and its list may be null on failure,
			// which this overload passes through.
			ESUserRoleRepo r = new ESUserRoleRepo();
			r.Connect(this.m_oConnState, "", "");
			return r.GetList(userId, true);
		}

		public bool GetRoles(ref ESUser u)
		{
			ESUserRoleRepo r = new ESUserRoleRepo();
			r.Connect(this.m_oConnState, "", "");
			ESUserRoles l = r.GetList(u.Id, true);
			// On failure, the role repository's error is copied here and u.Roles is left
			// unchanged.
			if (l == null)
			{
				this.SetErr(r.ErrInfo);
				return false;
			}
			u.Roles = l;
			return true;
		}

		/// <summary>
		/// 校验用户的原始当然的密码不允许设置，当前登录用户管理自已时不能为原始密码
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		public bool CheckPwdOriginal(int userId)
		{
			BOTable t = this.SubTable("ES_UserPwdHis");
			t.ClearFilter();
			t.SetFilter("UserId", userId, "=");
			// A failed query records an error and returns false.
			if (!t.GetOne())
			{
				this.SetErr(t.ErrInfo);
				return false;
			}
			// This returns true only when the user has no ES_UserPwdHis row. ChgPwd adds such a
			// row on every change, so any row means the password has been changed at least once.
			if (t.RecordNum == 0)
			{
				return true;
			}
			return false;
		}
		#endregion
	}
