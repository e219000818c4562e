/*
 * Authenticates a login request against an application database and, on success, registers a
 * session and returns its id. LoginOnServer drives the flow. It parses the request, connects,
 * resolves the target database and checks schema and client versions. It then hands the user to
 * LoginAuth, which applies IP, MAC, lock and verification-code gates and picks one credential
 * check: digest comparison, Windows directory, LDAP, or none. Failures record an error through
 * SetErr or ThrowError and set a login result code, and a finally block always serializes the
 * session info and, once a database is known, writes a login log row. m_oHome caches home settings
 * for the life of the instance.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CLDBCommon;
using System.Diagnostics;

/// <summary>
/// Every method here reads or changes the inherited st, m_oConnState and m_err, so calls made on
/// one instance share that connection and error state.
/// </summary>
public class ESUserConnSvr1Repo : BaseDBOperator
{
	/// <summary>
	/// Filled by GetHome on first use and never refreshed, so later calls on the same instance get
	/// the first loaded settings whatever connection state they pass.
	/// </summary>
	private ESHome m_oHome;


	/// <summary>
	/// LoginOnServer casts the request's userVerifyLevel to this enum, then forces notVerifyPwd
	/// when another factor has already identified the user. normal defers to ESUser1.VerifyPwd,
	/// while pwdIsMd5 and pwdIsSM3 compare the client's digest with a stored one.
	/// </summary>
	private enum ESEnum_userVerifyLevel
	{
		normal = 0,
		pwdIsMd5 = 1,
		notVerifyPwd = 2,
		pwdIsSM3 = 3

	}


	public void Test()
	{
    }

    
    /// <summary>
    /// Returns true only when every check passes and a session id was issued; otherwise returns
    /// false with m_err set. sesInfo is filled in the finally block on every path, so a failed call
    /// still reports loginErrResult, pwdErrTimes and any fingerprint templates. delSessions is only
    /// ever set to an empty string.
    /// </summary>
    public bool LoginOnServer(string loginInfo, string clnIpConnected, string serverName, string serverIniInfo, out string sesId, out string sesInfo, out string delSessions)
	{
		ClearErr();

		CESTypeSessionInfo sesInf = new CESTypeSessionInfo(); //'CESType_SessionInfo
		sesInf.bit = 1;

		CESTypeConnApplyInfo login = new CESTypeConnApplyInfo();

		// The outputs are assigned before the try because the catch paths fall through to the
		// final return false.
		sesId = "";
		sesInfo = "";
		delSessions = "";

		// db stays empty until the target database is resolved; the finally block uses that to
		// skip login logging for failures that happen earlier.
		string db = "";
		ESUser1 loginUser = null;

        try
        {

            ESUserConnHelper.LoginInfoDeseria(loginInfo, ref login);

			//将远程登录ip和连接ip合并到一起
			if (login.AppNo != CESEnum_AppNo.Web && clnIpConnected != "") 
            {
                Pubfunc.f_removeItemFromList(clnIpConnected, ref login.ipAddr, "|");
                login.ipAddr = clnIpConnected + (login.ipAddr != "" ? "|" + login.ipAddr : "");
            }

			// Connecting fills st, whose server fields are copied into the session info straight
			// after.
			Connect(DBHelper.GetConnOnServer(serverIniInfo, ""), "", "", serverIniInfo);
			sesInf.dbServer = st.dbServer;
			sesInf.dbmsType = st.dbmsType;	
			sesInf.dbDriverType = st.dbDriverType;	


			int appId = 0;
			string db1 = "";
			db = DBHelper._GetLoginDb(login.db, st, ref appId, ref db1); //全局账套号或账套名，得到账套
			
			// An empty result means neither the global number nor the name matched a database, and
			// the login stops with 62403.
			if (string.IsNullOrEmpty(db))
			{
				ThrowError(ResourceExternal.ErrMsg(62403, login.db));
			}

			m_oConnState.loginInfo.appId = appId;
			CESTypeConnState st1 = st;		
			st1.db = db;	

			//获取最新基础库版本和字段精度
			CompareDBVersion(db, ref sesInf.loginErrResult);

			//检查登录版本是否与数据库版本不一致
            bool mustUpgrade;
            int version;
            
            int maxPwdErrTimes = 0;
			bool loginNoCheck = false;

			// Starts from the client's own flag and is later OR'ed with the server's answer, so
			// either side can force an upgrade.
			mustUpgrade = login.mustUpgrade;
			cESDBWrapperReg reg = new cESDBWrapperReg();
			string sret = "";

            // When F0A1F4 fails, code 24606 is reported as kLoginDbVersionError; any other failure
            // is raised with its description and number.
            if (!reg.F0A1F4(serverIniInfo, db, login.clnVersion, out sret))
            {
                if (reg.errNumber == 24606)
                {
                    sesInf.loginErrResult = CESEnum_LoginErrResult.kLoginDbVersionError;
                    ThrowError(24606);
                }
                else
                {
                    ThrowError(reg.errDescription + "(" + reg.errNumber.ToString() + ")");
                }
            }

            // sret must carry at least seven "//"-separated fields, read in order as version text,
            // upgrade flag, no-check flag, version, max password errors, appId and e. Fewer fields
            // raise an index exception, which the generic catch turns into kLoginError. Note that
            // version is what LoginAuth later receives as pwdValidDay.
            string[] t = sret.Split(new string[] { "//" }, System.StringSplitOptions.None);
			sesInf.version = t[0];
			mustUpgrade = mustUpgrade || t[1] != "0";
			
			loginNoCheck = t[2] != "0";
			version = Pubfunc.ToInt(t[3]);
			maxPwdErrTimes = Pubfunc.ToInt(t[4]);
			appId = Pubfunc.ToInt(t[5]);
			// Overwrites the appId obtained from _GetLoginDb with the value returned in sret.
			m_oConnState.loginInfo.appId = appId;
			sesInf.e = Pubfunc.ToInt(t[6]);
            if (mustUpgrade)
            {
                sesInf.loginErrResult = CESEnum_LoginErrResult.kLoginVersionLower;
                ThrowError(24607, sesInf.version);
            }

			//icnt.e起先始终为s5,应该如下根据db里的icnt.e计算得到
			if (sesInf.e < 5)
			{
				ThrowError(55514);
			}

			// The counter starts from the client-supplied count and LoginAuth adds one per wrong
			// password, so the client carries it between attempts through sesInfo.
			int pwdErrTimes = login.errTimes;

			//查找用户
			ESUser1Repo oUsrRepo = new ESUser1Repo();
			oUsrRepo.Connect(st1, "", "");

			// The password is changed before authentication, and on success login.pwd is replaced
			// so LoginAuth checks the new password. Requests of type logWx, logDing and logFs skip
			// the change.
			if (login.changePwd)
			{
				if (login.loginType != CESEnum_LoginType.logWx && login.loginType != CESEnum_LoginType.logDing &&
				                                login.loginType != CESEnum_LoginType.logFs)
				{
					if (!oUsrRepo.ChgPwd(login.pwd, login.newPwd, login.loginName))
					{
						ThrowError(oUsrRepo.ErrInfo);					
					}
						
					login.pwd = login.newPwd;
				}
			}

			// Each later step can only lower verification to notVerifyPwd, never restore it: a
			// command-line no-auth request the server allows, a fingerprint match, a passing
			// additional login, or a passing IDMLdapVerify.
			ESEnum_userVerifyLevel userVerifyLevel = (ESEnum_userVerifyLevel)login.userVerifyLevel;
			if (login.noAuthFromCmd && loginNoCheck)
			{
				userVerifyLevel = ESEnum_userVerifyLevel.notVerifyPwd;
			}

			if (login.uidMatchedByFp != 0)
			{
				userVerifyLevel = ESEnum_userVerifyLevel.notVerifyPwd;
			}

			if (login.loginAddtional != "")
			{
				if (!DoAddtionalLogin(login))
				{
					// Returning here still runs the finally block, so the failure is logged and
					// sesInfo is serialized with DoAddtionalLogin's error.
					return false;
				}
				userVerifyLevel = ESEnum_userVerifyLevel.notVerifyPwd;
			}

			if (ExternalVerify.IDMLdapVerify(st1, login.loginName, login.pwd))
			{
				userVerifyLevel = ESEnum_userVerifyLevel.notVerifyPwd;
			}

			int errNumber = 0;

			// Set when credentials passed but the query below finds no row letting this user log
			// in without another check type; it then feeds the fingerprint fallback.
			bool uidNotExistsBecause0804 = false;

			if (!LoginAuth(oUsrRepo, ref loginUser, ref login.loginName, login.pwd, ref pwdErrTimes,
                ref sesInf.pwdExpired, ref sesInf.loginErrResult, login.ipAddr, version, userVerifyLevel, login.uidMatchedByFp, login.verCode, login.loginType, db, login.macAddr))
			{
				errNumber = m_err.ErrNumber;
			}
			else  //0804
			{
				if (login.uidMatchedByFp == 0)
				{
					// Counts users with this login whose LoginCheckType is empty or contains 0. A
					// count of 0 marks the login with error 24613 even though LoginAuth succeeded.
					string constrSql = @"select count(1)  from ES_v_User u  where u.UserLogin=? and       
                    (loginCheckType is null or loginCheckType='' or loginCheckType like '%0%') ";
                    CLDBCommon.cESParams paraSql = new cESParams();
                    paraSql.SetText(0, "LoginName", login.loginName);
					IESRecordset rset = DBHelper.CreateDba(st1).ExecQuery(constrSql, paraSql, "", 0, 0, 0);

                    if (rset.rowCount > 0 && rset.get_fieldsInt(0, 0) == 0)
                    {
                        uidNotExistsBecause0804 = true;
                        errNumber = 24613;
                    }
                }
            }


			// Fingerprint fallback applies when the user was not already matched by fingerprint.
			// It covers three cases: the row check above blocked the user, the name was blank, or
			// the password was wrong. Example: a blank name makes LoginAuth set -22, NeedFpLogin
			// returns templates, errNumber becomes 24613 and the throw leaves loginErrResult as
			// kLoginNeedFp for the client.
			if (login.uidMatchedByFp == 0)
			{
				if (uidNotExistsBecause0804 || sesInf.loginErrResult == CESEnum_LoginErrResult.kLoginUsernameBlank ||
					sesInf.loginErrResult == CESEnum_LoginErrResult.kLoginPwdError)
				{
					if (NeedFpLogin(ref sesInf.fpTemplates, ref sesInf.fpUserIds, st1, login.loginName, uidNotExistsBecause0804, login.pwd, ref sesInf.loginErrResult))
					{
						if (errNumber == -22 || errNumber == 0)
						{
							errNumber = 24613;
						}
						ThrowError(errNumber);
					}
				}
			}

			//失败
			if (sesInf.loginErrResult == CESEnum_LoginErrResult.kLoginPwdError)
			{
				// Users with a LinkId above zero take their allowed error count from the global
				// rule read through ESSystem instead of the value returned in sret.
				if (loginUser.LinkId > 0)
				{
					ESGlobalSafeRepo oGblRep = new ESGlobalSafeRepo();
					oGblRep.Connect(m_oConnState, "ESSystem", "");
					maxPwdErrTimes = oGblRep.GetLoginRule().ErrTimesAllowed;
				}

				sesInf.pwdErrTimes = pwdErrTimes;

				//连续失败N次以后用户被锁定
				if (maxPwdErrTimes > 0)
				{
					// Example: with maxPwdErrTimes 5, the fifth wrong password brings pwdErrTimes
					// to 5 and locks the database user, plus the global user when linked. A limit
					// of 0 disables locking.
					if (pwdErrTimes >= maxPwdErrTimes)
					{
						if (loginUser.LinkId > 0)
						{
							oUsrRepo.LockGlobalUser(login.loginName); //锁定全局用户
						}
                        oUsrRepo.LockUser(login.loginName); //锁定账套用户
                    }
				}
			}
			// Any error recorded so far aborts here, before user fields are copied into the
			// session info.
			if (errNumber != 0)
			{
				ThrowError(m_err);
			}

			sesInf.useOTPAuth = loginUser.UseOtpAuth;
            sesInf.otpTokenId = loginUser.OtpTokenId;
			sesInf.pwdErrTimes = 0;
			//成功
			sesInf.userId = loginUser.Id;
			sesInf.uType = loginUser.UType;
            
                sesInf.userLogin = loginUser.Login;
			sesInf.userName = loginUser.Name;
			sesInf.appId = appId;
			sesInf.db = db;
			// A fresh GUID token is issued and expires two hours after the server's local time.
			sesInf.authToken = Guid.NewGuid().ToString();
			sesInf.authTokenExpire = DateTime.Now.AddHours(2);

			ESSessionRepo oSesRep1 = new ESSessionRepo();
			oSesRep1.Connect(st1);
            CESType_Session oSession = new CESType_Session();
			oSession.Computer = login.hostname;
			oSession.Ip = login.ipAddr;
			oSession.Db = db;
            oSession.UserId = loginUser.Id;
			oSession.LoginType = login.loginType;
			oSession.OpenId = login.openId;
			oSession.AuthToken = sesInf.authToken;
			oSession.AuthTokenExpire = sesInf.authTokenExpire;
			oSession.ServerName = serverName;

			// Session fields are joined with "|\|", and the expiry is encoded as an OLE Automation
			// date. FD40978D returns "error", an empty string or the session id, and the first two
			// cases are treated as failures.
			string name = oSession.Computer + "|\\|" + oSession.Ip + "|\\|" + oSession.Db +
			              "|\\|" + oSession.UserId + "|\\|" + (int)oSession.LoginType + "|\\|" + oSession.OpenId + "|\\|" + oSession.AuthToken +
			              "|\\|" + (oSession.AuthTokenExpire.ToOADate()) + "|\\|" + oSession.ServerName;

            cESDBWrapperReg oReg = new cESDBWrapperReg();
			string sessionId = oReg.FD40978D(name);
			if (sessionId == "error")
			{
				// Identity is cleared so the sesInfo serialized in finally carries no user for a
				// failed session registration.
				sesInf.userId = 0;
				sesInf.userName = "";

				sesInf.loginErrResult = CESEnum_LoginErrResult.kLoginNeedTransError;
				throw new ESCustomedException(oReg.errDescription + '(' + oReg.errNumber + ')', 18);
            }
            else if (sessionId == "")
            {
                sesInf.userId = 0;
                sesInf.userName = "";
				
				throw new ESCustomedException(oReg.errDescription + '(' + oReg.errNumber + ')', oReg.errNumber);
			}
			else
			{
                sesInf.sesId = sessionId;
                sesId = sessionId;
			}

			return true;
		}
		catch (ESCustomedException ex)
		{
			// More specific results set earlier are kept; only a still-successful result is
			// downgraded to kLoginError.
			if(sesInf.loginErrResult == CESEnum_LoginErrResult.kLoginNoError)
				sesInf.loginErrResult = CESEnum_LoginErrResult.kLoginError;
			SetErr(ex);
		}
		catch (Exception ex)
		{
			if (sesInf.loginErrResult == CESEnum_LoginErrResult.kLoginNoError)
			{
				sesInf.loginErrResult = CESEnum_LoginErrResult.kLoginError;
			}
			SetErr(ex);
		}
		finally
		{
			// Serializing here covers every exit path, including the early return after
			// DoAddtionalLogin.
			sesInfo = ESUserConnHelper.SessionInfoSeria(sesInf);

			if (!string.IsNullOrEmpty(db))
			{
				int uid = 0;
				if (loginUser != null)
					uid = loginUser.Id;
				CESTypeConnState st1 = st;
				st1.db = db;

				ESLoginLogRepo logRepo = new ESLoginLogRepo();
				logRepo.Connect(st1, "", "");

				// Failures marked kLoginNeedTransError are not logged. Other failures are logged
				// with state 1 and the error text, and success with state 0. uid stays 0 when no
				// user was loaded.
				if (m_err.ErrNumber != 0)
				{
					if (sesInf.loginErrResult != CESEnum_LoginErrResult.kLoginNeedTransError)
					{
						logRepo.Add(uid, login.loginName, login.hostname, login.ipAddr, login.loginType, 1, m_err.ErrDescription);
					}
				}
				else
				{
					logRepo.Add(uid, login.loginName, login.hostname, login.ipAddr, login.loginType, 0, "");
				}

			}
		}
		// Reached only after one of the catch blocks has recorded the error.
		return false;
	}


    //loginType访问端类型
    //目前的实现是：如果要求notVerifyPwd，则支持loginType为微信/钉钉时无需验证密码直接匹配UserLogin;

    private bool LoginAuth(ESUser1Repo oUserRepo, ref ESUser1 oUser, ref string Uid, string pwd, ref int pwdErrTimes, ref bool pwdExpired, ref CESEnum_LoginErrResult loginErrResult,
		string clientIps = "", int pwdValidDay = 0, ESEnum_userVerifyLevel userVerifyLevel = ESEnum_userVerifyLevel.normal,
		int uidMatchedByFp = 0, string verCode = "", CESEnum_LoginType loginType = CESEnum_LoginType.logPC, string db = "", string macs = "")
	{
		// Returns true only when a user is found and every gate passes. Each failure sets
		// loginErrResult, where one applies, and SetErr before returning false. Gates run in
		// order: blank name, lookup, other-IP session, IP list, MAC list, registration state, lock
		// state, then the check for the user type.
		try
		{
			if (uidMatchedByFp == 0)
			{
				if (Uid == "")
				{
					loginErrResult = CESEnum_LoginErrResult.kLoginUsernameBlank;
					// LoginOnServer treats -22 as a blank name when choosing the fingerprint error
					// code.
					SetErr(-22, "用户名空");
					return false;
				}
			}
			if (uidMatchedByFp != 0)
			{
				oUser = oUserRepo.GetOne(uidMatchedByFp);
			}
			else
			{
				// With notVerifyPwd, DingTalk, WeChat, WeChat mini-program and Fs logins look the
				// user up by that platform's id; every other case uses esByNo.
				CESEnum_KeyName keyName = CESEnum_KeyName.esByNo;
				if (loginType == CESEnum_LoginType.logDing && userVerifyLevel == ESEnum_userVerifyLevel.notVerifyPwd)
				{
					keyName = CESEnum_KeyName.esByDingUserId;
				}
				else if (loginType == CESEnum_LoginType.logWx && userVerifyLevel == ESEnum_userVerifyLevel.notVerifyPwd)
				{
					keyName = CESEnum_KeyName.esByWxUserId;
				}
				else if (loginType == CESEnum_LoginType.logWxMini && userVerifyLevel == ESEnum_userVerifyLevel.notVerifyPwd)
				{
					keyName = CESEnum_KeyName.esByWxMiniOpenId;
				}
				else if (loginType == CESEnum_LoginType.logFs && userVerifyLevel == ESEnum_userVerifyLevel.notVerifyPwd)
				{
					keyName = CESEnum_KeyName.esByFsUserId;
				}

				//GetOne会自动检测Id,Login是否为整数，选对应的Id或Login值进行查询
				oUser = oUserRepo.GetOne(Uid, keyName);
			}

			if (oUser == null)
			{
				//这里账套和中央服务器存在差异
				if (oUserRepo.ErrInfo.ErrNumber == 1131)
				{
                    loginErrResult = CESEnum_LoginErrResult.kLoginUserNotExists; 
                    SetErr(1133);
				}
				else
				{
					loginErrResult = CESEnum_LoginErrResult.kLoginUserNotExists;
					SetErr(oUserRepo.ErrInfo);
				}
				return false;
			}

			if (loginType == CESEnum_LoginType.logDing || loginType == CESEnum_LoginType.logWx || loginType == CESEnum_LoginType.logFs || loginType == CESEnum_LoginType.logWxMini)
			{
				// For platform logins Uid is written back through ref, so the caller's loginName
				// becomes the local login used by later queries and the login log.
				Uid = oUser.Login;
			}

			//check SynLogin
			if (!(oUser.SynLogin))
			{
				if (!(oUser.ExitOnNewLogin))
				{
					BOTable obo = new BOTable();
					obo.Connect(this.m_oDba);
					obo.SetTableName("ES_SesLog", "", "", "", "");
					obo.AddField("Ip", ESDataTypes.ESdtvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "");
					obo.AddField("AppId", ESDataTypes.ESdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", "");
					obo.AddField("UserLogin", ESDataTypes.ESdtvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "");
					obo.SetFilter("AppId", m_oConnState.loginInfo.appId, "=", null, false);
					obo.SetFilter("UserLogin", Uid, "=", null, false);
					obo.GetOne("Ip", false);

					if (obo.RecordNum > 0)
					{
						loginErrResult = CESEnum_LoginErrResult.kLoginUserLoginedFromOtherIP;
						SetErr(1175, obo.GetFldText("Ip"));
						return false;
					}

				}

			}


			bool ipMatched = false;
			string ipList = oUser.IpList;
            string macList = oUser.MacList;


			if (!string.IsNullOrEmpty(ipList) && !string.IsNullOrEmpty(clientIps))
			{
				string[] ips = clientIps.Split('|');
				foreach (var ip in ips)
				{
                    ipMatched = ComputerHelper.CheckIpValid(ip, ipList);

                    if (ipMatched)
					{
						break;
					}
				}
				if (!ipMatched)
				{
					loginErrResult = CESEnum_LoginErrResult.kLoginIpNotValid;

					SetErr(1172);
					return false;
				}
			}


            // Only the stored list has dashes turned into colons; client entries are just
            // lowercased and matched as substrings of that list. ipMatched is reused as the match
            // flag, and failure reports the same 1172 as the IP check.
            if (!string.IsNullOrEmpty(macList) && !string.IsNullOrEmpty(macs))
            {
                macList = macList.Replace("-", ":").ToLower();
                ipMatched = false;
                var macs1 = macs.Split('|');

                foreach (var mac in macs1)
                {
					if (macList.Contains(mac.ToLower()))

					{
                        ipMatched = true;
						break;
					}
                }
                if (!ipMatched)
                {
                    loginErrResult = CESEnum_LoginErrResult.kLoginMacNotValid;

                    SetErr(1172);
                    return false;
                }
            }



            //有效性检查
            if (oUser.RegState == (int)enumRegState.EN_ACCOUNT_CANUSE)
			{
				loginErrResult = CESEnum_LoginErrResult.kLoginAcctCanNotUse;
				SetErr(62402, Uid);
				return false;
			}

			//账户锁定检查
			int accState = oUser.AccState;
			// A lock caused by errors is lifted automatically once the user's SleepMn reaches the
			// configured minutes. Example: with 30 configured, SleepMn 12 refuses with 1132, while
			// SleepMn 45 unlocks the user (and the global user when linked) and continues. A
			// setting of 0 never auto-unlocks.
			if (accState == (int)ESEnum_oS_LoginLockType.sltLockedByError)
			{
				//需先判断是否达到自动解锁时间
				int sleepMinutes = GetGlobalSafeSleepMinutes("ESSystem");

                if (sleepMinutes == 0 || oUser.SleepMn < sleepMinutes)
				{
					SetErr(1132);
					return false;
				}
				else if (oUser.LinkId > 0)
				{
					oUserRepo.UnlockGlobalUser(oUser.Id, oUser.Login);
				}

                oUserRepo.UnlockUser(oUser.Id);
			}
			else if (accState != (int)ESEnum_oS_LoginLockType.sltNormal)
			{
				loginErrResult = CESEnum_LoginErrResult.kLoginAcctCanNotUse;
				SetErr(1186, Uid);
				return false;
			}

			CESEnum_UserType userType = oUser.UType;
			string loginDN = oUser.LdDn;
			string domain = oUser.Domain;
			DateTime pwdDate = oUser.PwdDate;


			bool bCheckOK = true;
			// notVerifyPwd skips the whole switch, so password expiry and SMS or email codes are
			// not checked either.
			if (userVerifyLevel == ESEnum_userVerifyLevel.notVerifyPwd)
			{
				bCheckOK = true;
			}
			else
			{	//如果本地用户
				switch (userType)
				{
					case CESEnum_UserType.General:
					case CESEnum_UserType.autoReg:
						// Compares the client's MD5 with the stored one without regard to case, so
						// hex digits match in either case. An empty stored password compares
						// against MD5 of an empty string, and a stored type other than MD5 uses
						// the decrypted PwdMd5SM4 copy.
						if (userVerifyLevel == ESEnum_userVerifyLevel.pwdIsMd5)
						{
							string pwdInDB = "";
							if (string.IsNullOrEmpty(oUser.PwdInDB))
							{
								pwdInDB = Pubfunc.MD5_Str("");
							}
							else
							{
								if (oUser.PwdType == CESEnum_PwdType.IsMd5)
								{
									pwdInDB = oUser.PwdInDB;
								}
								else
								{
									if (string.IsNullOrEmpty(oUser.PwdMd5SM4))
									{
										pwdInDB = Pubfunc.MD5_Str("");
									}
									else
									{
										pwdInDB = DBHelper.DecryptSM4(oUser.PwdMd5SM4);
									}
								}
							}

							if (String.Compare(pwd, pwdInDB, true) == 0)
								bCheckOK = true;
							else
							{
								//密码错误
								pwdErrTimes = pwdErrTimes + 1;
								loginErrResult = CESEnum_LoginErrResult.kLoginPwdError;
								SetErr(1133);
								return false;
							}
						}
						else if (userVerifyLevel == ESEnum_userVerifyLevel.pwdIsSM3)
						{
							// SM3 mode needs a stored type of IsSM3SM4 to decrypt; any other
							// stored type is refused with kLoginPwdTypeIsNotSm3, and an empty
							// stored password compares against SM3 of an empty string.
							string pwdInDB = "";
                            if (string.IsNullOrEmpty(oUser.PwdInDB))
                            {
                                pwdInDB = DBHelper.SM3_Str("");
                            }
                            else
							{
								if (oUser.PwdType != CESEnum_PwdType.IsSM3SM4)
								{
									loginErrResult = CESEnum_LoginErrResult.kLoginPwdTypeIsNotSm3;
									SetErr(1133);
									return false;
								}
								else
								{
									pwdInDB = DBHelper.DecryptSM4(oUser.PwdInDB);
                                }
                            }

							if (String.Compare(pwd, pwdInDB, true) == 0)
								bCheckOK = true;
							else
							{
								//密码错误
								pwdErrTimes = pwdErrTimes + 1;
								loginErrResult = CESEnum_LoginErrResult.kLoginPwdError;
								SetErr(1133);
								return false;
							}
						}
						else
						{
							if (!oUser.VerifyPwd(pwd))
							{
								//密码错误
								pwdErrTimes = pwdErrTimes + 1;
								loginErrResult = CESEnum_LoginErrResult.kLoginPwdError;
								SetErr(1133);
								return false;
							}
						}

						//检查密码有效期
						if (pwdValidDay != 0 && pwdDate.AddDays(pwdValidDay) < DateTime.Today)
						{
							pwdExpired = true;
							loginErrResult = CESEnum_LoginErrResult.kLoginPwdExpired;
							SetErr(1173);
							return false;
						}


						// Runs in two calls. Without verCode a code is stored, texted and
						// kloginNeedVerCode returned with error 15, and the client repeats the
						// login with the code. If home settings do not have both SmsVerify and
						// UseSms, no code is required. The email step below follows the same
						// pattern after SMS passes.
						if (oUser.SmsVerify)
                        {
                            if (!string.IsNullOrEmpty(verCode))
                            {
                                if (!oUserRepo.VerifyCode(Uid, verCode, ref loginErrResult))
                                {
                                    SetErr(oUserRepo.ErrNumber);
                                    return false;
                                }
                            }
                            else
                            {
                                CESTypeConnState st1 = st;
                                st1.db = db;
                                ESHome hm = GetHome(st1);
                                if (hm.SmsVerify && hm.UseSms)
                                {
                                    string mobilePhone = oUser.MobilePhone;
                                    if (string.IsNullOrEmpty(mobilePhone))
                                    {
                                        SetErr(ResourceExternal.LoadResString(21214, ""), CESEnum_ErrType.Customed, "");
                                        return false;
                                    }
                                    else
                                    {
                                        string verCode1 = "";
                                        oUserRepo.SetVerCode(Uid, hm.SmsValidPeriod, ref verCode1);

                                        SendVerCode(oUser.Name, oUser.Id, mobilePhone, verCode1, hm.SmsValidPeriod);
                                        loginErrResult = CESEnum_LoginErrResult.kloginNeedVerCode;
                                        SetErr(15);
                                        return false;
                                    }
                                }
                            }
                        }

                        // The email code reuses SmsValidPeriod for its validity, and sending
                        // happens on a separate thread, so send failures never reach this result.
                        if (oUser.EmailVerify)
                        {
                            if (!string.IsNullOrEmpty(verCode))
                            {
                                if (!oUserRepo.VerifyEmailCode(Uid, verCode, ref loginErrResult))
                                {
                                    SetErr(oUserRepo.ErrNumber);
                                    return false;
                                }
                            }
                            else
                            {
                                CESTypeConnState st1 = st;
                                st1.db = db;
                                ESHome hm = GetHome(st1);
                                if (hm.UseSmtp)
                                {
                                    string email = oUser.Email;
                                    if (string.IsNullOrEmpty(email))
                                    {
                                        SetErr(ResourceExternal.LoadResString(21214, ""), CESEnum_ErrType.Customed, "");
                                        return false;
                                    }
                                    else
                                    {
                                        string verCode1 = "";
                                        oUserRepo.SetEmailVerCode(Uid, hm.SmsValidPeriod, ref verCode1);

                                        SendEmailVerCode(oUser.Name, oUser.Id, email, verCode1, hm.SmsValidPeriod);

                                        loginErrResult = CESEnum_LoginErrResult.kloginNeedEmailVerCode;
                                        SetErr(22);
                                        return false;
                                    }
                                }
                            }
                        }
						break;

					case CESEnum_UserType.DomainUser:
						// Directory users accept only a plain password in normal mode, and an
						// empty password is refused before the domain is contacted.
						if (userVerifyLevel != ESEnum_userVerifyLevel.normal)
						{
							loginErrResult = CESEnum_LoginErrResult.kLoginLdapUserPwdNoEnc;
							SetErr(1200);
							return false;
						}
						if (string.IsNullOrEmpty(pwd))
						{
							loginErrResult = CESEnum_LoginErrResult.kLoginPwdError;
							SetErr(1200);
							return false;
						}
						if (!LogonDoADLogon(domain, Uid, pwd))
						{
							return false;
						}
						break;

					case CESEnum_UserType.ldapUser:
						// LDAP users follow the same plain-password rule as domain users;
						// AuthLdap_ tries the stored DN first, or searches by login name when no
						// DN is stored.
						if (userVerifyLevel != ESEnum_userVerifyLevel.normal)
						{
							loginErrResult = CESEnum_LoginErrResult.kLoginLdapUserPwdNoEnc;
							SetErr(1200);
							return false;
						}
						if (string.IsNullOrEmpty(pwd))
						{
							loginErrResult = CESEnum_LoginErrResult.kLoginPwdError;
							SetErr(1200);
							return false;
						}
						if (!AuthLdap_(loginDN, pwd, false, oUser.Login, db))
						{
							return false;
						}
						break;

					default:

						// User types without a credential check are refused with 1174.
						SetErr(1174);
						return false;

				}
			}

			return bCheckOK;
		}
		catch (Exception ex)
		{
			SetErr(ex);
		}

		return false;
	}

	//添加基础库，如账套管理数据表可能存放于系统库
	private int GetGlobalSafeSleepMinutes(string loginDB)
	{
		// Temporarily points m_oConnState.db at loginDB to connect, then sets it to "ESSystem"
		// whatever it held before. Only the first row's LoginSleepMn is read.
		int Minutes = 0;
		BOTable obo = new BOTable();

		m_oConnState.db = loginDB;
		obo.Connect(m_oConnState, "", "", "");
		obo.SetTableName("ES_GlobalSafe", "", "", "", "");
		obo.AddField("LoginSleepMn", ESDataTypes.ESdtInt, "", "", 0, false, CESEnum_SysId.none, false, "", "");
		obo.GetOne("");
		m_oConnState.db = "ESSystem";
		Minutes = obo.GetFldValue<int>("LoginSleepMn");

		return Minutes;
	}

	private bool LogonDoADLogon(string domainName, string user, string pwd)
	{
		bool isLogOn = false;
		System.DirectoryServices.DirectoryEntry r = null;
		try
		{
			r = new System.DirectoryServices.DirectoryEntry(@"WinNT://" + domainName, domainName + "\\" + user, pwd);
			if (r == null || string.IsNullOrEmpty(r.Name))
			{
				isLogOn = false;
			}
			else
			{
				isLogOn = false;
				foreach (System.DirectoryServices.DirectoryEntry item in r.Children)
				{
					if (item.Name != null)
					{
						isLogOn = true;
						break;
					}
				}
			}
			if (!isLogOn)
			{
				SetErr(1133);
				return false;
			}
		}
		catch (System.Runtime.InteropServices.COMException ex)
		{
			if (ex.ErrorCode == -2147023688)
			{
				SetErr(ResourceExternal.LoadResString("R62406", "用户已过期"), CESEnum_ErrType.Customed, "");
				return false;
			}
			else
			{
				SetErr(ex);
				return false;
			}
		}
		catch (Exception ex)
		{
			SetErr(ex);
			return false;
		}
		finally
		{
			if (r != null)
			{
				r.Close();
			}
			using (r)
            {
            };

            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C net use * /del /y",
                CreateNoWindow = true,
                ErrorDialog = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            Process process = new Process
            {
                StartInfo = start
            };

            process.Start();
        }
		return true;
	}

	private bool AuthLdap_(string dn, string pwd, bool authDnExistOnly = false, string userLogin = "", string db = "")
	{
		// Home settings are read fresh for the given database rather than from m_oHome, and LDAP
		// must be enabled there. Each lookup tries the LdapConnection client first and falls back
		// to DirectoryEntry only on a false result. If the first client throws, the fallback is
		// skipped and the exception reaches LoginAuth's catch. Failures record 1134 with the LDAP
		// code.
		ESHomeRepo oHomeRepo = new ESHomeRepo();
		CESTypeConnState st1 = m_oConnState;
		st1.db = db;
		oHomeRepo.Connect(st1, "", "");
		ESHome oHome = oHomeRepo.GetOne(true, false);
		if (oHome == null)
		{
			SetErr(oHomeRepo.ErrInfo);
			return false;
		}
		if (oHome.LDEnable == false)
		{
			SetErr(ResourceExternal.Name(62400), CESEnum_ErrType.Customed, "");
            return false;
        }
		string host = "";
		int port = 389;
		string baseDN = "";
		string bindDN = "";
		string bindPwd = "";

		host = oHome.LDHost;
		port = oHome.LDPort;
		baseDN = oHome.LDBaseDN;
		bindDN = oHome.LDBindDN;
		bindPwd = oHome.LDPasswd;

		bool r;
		int ldapErrNo = 0;
		if (authDnExistOnly)
		{
			r = ldsValidUser(host, port, baseDN, bindDN, bindPwd, "dn", dn, pwd, ref ldapErrNo, true);
			if (!r)
			{
				r = ldsValidUser2(host, port, baseDN, bindDN, bindPwd, "dn", dn, pwd, ref ldapErrNo, true);
			}
		}
		else
		{
			if (string.IsNullOrEmpty(dn))
			{
				r = ldsValidUser(host, port, baseDN, bindDN, bindPwd, oHome.LDLoginNameProp, userLogin, pwd, ref ldapErrNo, false);
				if (!r)
				{
					r = ldsValidUser2(host, port, baseDN, bindDN, bindPwd, oHome.LDLoginNameProp, userLogin, pwd, ref ldapErrNo, false);
				}
			}
			else
			{
				r = ldsValidUser(host, port, baseDN, bindDN, bindPwd, "dn", dn, pwd, ref ldapErrNo, false);
				if (!r)
				{
					r = ldsValidUser2(host, port, baseDN, bindDN, bindPwd, "dn", dn, pwd, ref ldapErrNo, false);
				}
			}
		}

		if (!r)
		{
			SetErr(1134, ldapErrNo.ToString());
		}

		return r;
	}


	/// <summary>
	/// 验证ldap用户(使用Net的ldap客户端)
	/// </summary>
	/// <param name="host">ldap主机ip</param>
	/// <param name="port">ldap监听端口</param>
	/// <param name="baseDN">ldap根dn</param>
	/// <param name="bindDn">原始验证用户dn</param>
	/// <param name="bindPwd">原始验证用密码</param>
	/// <param name="ldloginNameProp">ldap中登录名字段</param>
	/// <param name="userLogin">登录名</param>
	/// <param name="pwd">用于验证的密码</param>
	/// <param name="ldapErrNo">ldap操作失败时的错误代码</param>
	/// <param name="checkDn">登录名是否为dn(登录名不是dn时需要通过原始验证后查询获取)</param>
	/// <returns></returns>
    private 	bool ldsValidUser(string host, int port, string baseDN, string bindDn, string bindPwd, string ldloginNameProp, string userLogin, string pwd, ref int ldapErrNo, bool checkDn)
	{
		// Binds as the service account, then finds exactly one person or user whose login property
		// equals the escaped name, or, in dn mode, confirms the DN itself is a person. More or
		// fewer than one match gives 525. It then rebinds as that DN with the user's password.
		// checkDn stops after confirming existence.
		if (string.IsNullOrEmpty(ldloginNameProp))
		{
            ThrowError(ResourceExternal.Name(62401));
        }

		try
		{
			System.DirectoryServices.Protocols.LdapConnection connection =
				new System.DirectoryServices.Protocols.LdapConnection(string.Format("{0}:{1}", host, port));
			connection.SessionOptions.ProtocolVersion = 3;
			connection.AuthType = System.DirectoryServices.Protocols.AuthType.Basic;
			connection.Credential = new System.Net.NetworkCredential(bindDn, bindPwd);
			connection.Bind();

			string dn = "";
			if (ldloginNameProp != "dn") //本地登录名非ldap当中dn属性
			{
				System.DirectoryServices.Protocols.SearchRequest r1 = new
					System.DirectoryServices.Protocols.SearchRequest(baseDN, "(&(|(objectClass=person)(objectClass=user))(" + ldloginNameProp + "=" + EscapeLdapFilter(userLogin) + "))",
					System.DirectoryServices.Protocols.SearchScope.Subtree, new string[] { ldloginNameProp });
				System.DirectoryServices.Protocols.SearchResponse r2 = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(r1);
				if (r2.Entries.Count != 1)
				{
					ldapErrNo = 525;
					return false;
				}
				dn = r2.Entries[0].DistinguishedName;
			}
			else
			{
				System.DirectoryServices.Protocols.SearchRequest r1 = new
					System.DirectoryServices.Protocols.SearchRequest(userLogin, "(objectClass=person)",
					System.DirectoryServices.Protocols.SearchScope.Base, new string[] { ldloginNameProp });
				System.DirectoryServices.Protocols.SearchResponse r2 = (System.DirectoryServices.Protocols.SearchResponse)connection.SendRequest(r1);
				if (r2.Entries.Count != 1)
				{
					ldapErrNo = 525;
					return false;
				}

				if (checkDn)
				{
					return true;
				}

				dn = userLogin; //登录名本身为DN时尝试使用dn进行原始验证
			}

			connection.Credential = new System.Net.NetworkCredential(dn, pwd);
			connection.Bind();
			return true;
		}
		catch (System.DirectoryServices.Protocols.LdapException ex)
		{
			// LDAP protocol errors become a false result with their code; any other exception is
			// rethrown with a localized message.
			ldapErrNo = ex.ErrorCode;
			return false;
		}
		catch (Exception ex)
		{
			string message;

			if (ex.Message.Contains("对象不存在"))
			{
				message = ResourceExternal.LoadResString("62404", "用户DN不存在");
			}
			else
			{
				message = ResourceExternal.LoadResString("62405", "访问LDAP服务器出错：") + ex.Message;
			}

			throw new Exception(message);
		}
	}

	/// <summary>
	///  验证ldap用户(使用.Net的AD客户端)，
	/// </summary>
	/// <param name="host">ldap主机ip</param>
	/// <param name="port">ldap监听端口</param>
	/// <param name="baseDN">ldap根dn</param>
	/// <param name="bindDn">原始验证用户dn</param>
	/// <param name="bindPwd">原始验证用密码</param>
	/// <param name="ldloginNameProp">ldap中登录名字段</param>
	/// <param name="userLogin">登录名</param>
	/// <param name="pwd">用于验证的密码</param>
	/// <param name="ldapErrNo">ldap操作失败时的错误代码</param>
	/// <param name="checkDn">登录名是否为dn(登录名不是dn时需要通过原始验证后查询获取)</param>
	/// <returns></returns>

    private bool ldsValidUser2(string host, int port, string baseDN, string bindDn, string bindPwd, string ldloginNameProp,string userLogin, string pwd, ref int ldapErrNo, bool checkDn)
	{
		System.DirectoryServices.DirectoryEntry dEntry = new System.DirectoryServices.DirectoryEntry();
		System.DirectoryServices.DirectorySearcher dSeacher = new System.DirectoryServices.DirectorySearcher();
		try
		{ //优先使用Authentication Type为None进行登录
			dEntry.Username = bindDn;
			dEntry.Password = bindPwd;
			dEntry.AuthenticationType = System.DirectoryServices.AuthenticationTypes.None;

			dSeacher.SearchRoot = dEntry;
			string dn = "";
			if (ldloginNameProp != "dn")
			{
				dEntry.Path = string.Format("LDAP://{0}:{1}/{2}", host, port, baseDN);
				dSeacher.Filter = "(&(|(objectClass=person)(objectClass=user))(" + ldloginNameProp + "=" + EscapeLdapFilter(userLogin) + "))";
			}
			else
			{
				dn = userLogin;
				dEntry.Path = string.Format("LDAP://{0}:{1}/{2}", host, port, userLogin); //使用登录名本身进行匹配
				dSeacher.Filter = "(objectClass=person)";
			}
			System.DirectoryServices.SearchResultCollection resultCollection = dSeacher.FindAll();
			if (resultCollection.Count != 1)
			{
				ldapErrNo = 525;
				return false;
			}

			string adsPath = "";
			//这里适应不同作为LDAP服务器(微软AD中distinguishedname字段有独立字段，而IPlanet中需使用adsPath解析获取)
			System.DirectoryServices.ResultPropertyCollection resultProperty = resultCollection[0].Properties;
			foreach (string myKey in resultProperty.PropertyNames)
			{
				if (myKey.ToLower() == "distinguishedname")
				{
					dn = resultProperty[myKey][0].ToString();
					break;
				}
				else if (myKey.ToLower() == "adspath")
				{
					adsPath = resultProperty[myKey][0].ToString();
				}
			}
			if (dn == "" && adsPath != "")
			{
				dn = adsPath.Replace(string.Format("LDAP://{0}:{1}/", host, port), "");
			}

			dEntry.Path = string.Format("LDAP://{0}:{1}/{2}", host, port, baseDN);
			dEntry.Username = dn;
			dEntry.Password = pwd;
			dEntry.AuthenticationType = System.DirectoryServices.AuthenticationTypes.None;

			dSeacher.SearchRoot = dEntry;
			var result = dSeacher.FindOne();

			return true;
		}
		catch (System.DirectoryServices.Protocols.LdapException ex)
		{
			ldapErrNo = ex.ErrorCode;
			return false;
		}
		catch (Exception ex)
		{
			string message;

			if (ex.Message.Contains("对象不存在"))
			{
				message = "用户DN不存在";
			}
			else
			{
				message = "访问LDAP服务器出错：" + ex.Message;
			}

			throw new Exception(message);
		}
	}

	/// <summary>
	/// Escapes the five characters special in LDAP search filters as backslash and hex, so "a*(b"
	/// becomes "a\2a\28b". Null or empty input is returned unchanged.
	/// </summary>
	private static string EscapeLdapFilter(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		StringBuilder sb = new StringBuilder();
		foreach (char ch in value)
		{
			switch (ch)
			{
				case '\\': sb.Append("\\5c"); break;
				case '*': sb.Append("\\2a"); break;
				case '(': sb.Append("\\28"); break;
				case ')': sb.Append("\\29"); break;
				case '\0': sb.Append("\\00"); break;
				default: sb.Append(ch); break;
			}
		}
		return sb.ToString();
	}



	private void CompareDBVersion(string db, ref CESEnum_LoginErrResult loginErrResult)
	{
		// The result is set to kLoginDbVersionError first, so any throw below leaves that code and
		// it becomes kLoginNoError only at the end. A missing ES_HomeInfo row records 24610 and
		// returns without throwing, while a missing ES_SysInfo row throws.
		loginErrResult = CESEnum_LoginErrResult.kLoginDbVersionError;
		BOTable obo = new BOTable();
		obo.Connect(this.st, db, "", "");
		obo.SetTableName("ES_HomeInfo", "", "", "", "");
		obo.AddField("Version", ESDataTypes.ESdtvarchar, "", "", 0);
		if (!obo.GetOne(""))
		{
			ThrowError(obo.ErrInfo);
		}

		if (obo.RecordNum == 0)
		{
			SetErr(24610);
			return;
		}
		string version = obo.GetFldText("Version");

		//取ES_SysInfo数据库的版本
		obo = new BOTable();
		obo.Connect(this.st, "ESSystem", "", "");

		obo.SetTableName("ES_SysInfo", "", "", "", "");
		obo.AddField("Version", ESDataTypes.ESdtvarchar, "", "", 0);
		if (!obo.GetOne(""))
		{
			ThrowError(obo.ErrInfo);
		}

		if (obo.RecordNum == 0)
		{
			ThrowError(24610);
		}
		string versionSys = obo.GetFldText("Version");

		//检查库结构是否更新过(检查ESSystem库中ES_SysInfo库中与appDB中的ES_HomeInfo库中是否一致)
		if (version != versionSys)
		{
			if (verlt(version, versionSys))
			{
				ThrowError(24611, version, versionSys);
			}
			else if (vergt(version, versionSys))
			{
				ThrowError(24612, version, versionSys);
			}
		}
		loginErrResult = CESEnum_LoginErrResult.kLoginNoError;
	}


	public bool verlt(string v1, string v2)
	{
		// These four wrappers treat checkVersion's -1 (empty or single-part input) as failing
		// every comparison.
		return (checkVersion(v1, v2) == 1);
	}

	public bool verle(string v1, string v2)
	{
		int ret = checkVersion(v1, v2);
		return (ret == 0 | ret == 1);
	}

	public bool vergt(string v1, string v2)
	{
		return (checkVersion(v1, v2) == 2);
	}

	public bool verge(string v1, string v2)
	{
		int ret = checkVersion(v1, v2);
		return (ret == 0 | ret == 2);
	}

	/// <param name="v1">ver1</param>
	/// <param name="v2">ver2</param>
	/// <returns>-1:空串或格式不符;0:v1=v2;1:v1&lt;v2;2:v1&gt;v2</returns>    
	private int checkVersion(string v1, string v2)
	{
		// Compares dot-separated parts numerically from left to right, and needs at least two
		// parts on each side. Example: "3.2" against "3.2.1" matches on two parts, then runs out
		// first and returns 1, meaning v1 is older.
		if (v1 == "" | v2 == "")
		{
			return -1;
		}
		int i, max;
		string[] a1 = v1.Split('.');
		string[] a2 = v2.Split('.');
		if (a1.Length < 2 || a2.Length < 2)
		{
			return -1;
		}
		if (v1 == v2)
		{
			return 0;
		}
		if (a1.Length > a2.Length)
		{
			max = a1.Length;
		}
		else
		{
			max = a2.Length;
		}

		for (i = 0; i < max; i++)
		{
			if (a1.Length < i + 1)
			{
				return 1;
			}
			if (a2.Length < i + 1)
			{
				return 2;
			}
			if (Pubfunc.ToInt(a1[i]) < Pubfunc.ToInt(a2[i])) //v1<v2
			{
				return 1;
			}
			else if (Pubfunc.ToInt(a1[i]) > Pubfunc.ToInt(a2[i])) //v1>v2
			{
				return 2;
			}
		}
		return 0; //v1=v2
	}



	private bool DoAddtionalLogin(CESTypeConnApplyInfo login)
	{
		//先认为出错
		SetErr(24615);

		try
		{

			XmlDocument d = new XmlDocument();
			d.LoadXml(login.loginAddtional);

            XmlElement p1 = (XmlElement)d.SelectSingleNode("//Param");
            if (p1 == null)
            {
                return false;
            }

            string s2 = p1.GetAttribute("value");

			if (p1.GetAttribute("name") == "loginName")
			{
				//如果cName和传入名称不一样则报错
				if (s2.ToUpper() == login.loginName.ToUpper())
				{
					m_err.Reset();
					return true;
				}
				else
				{
					SetErr(24616);
					return false;
				}

			}
			else
			{
				return false;
            }
		}
		catch (Exception)
		{
			return false;
		}
	}


	/// <summary>
	/// 登录是否支持指纹验证
	/// </summary>
	/// <param name="fpTemplates">指纹密度</param>
	/// <param name="fpUserIds">指纹对应用户</param>
	/// <param name="st">连接信息</param>
	/// <param name="loginName">用户</param>
	/// <param name="mustLoginWithFp">是否必须指纹登录(0804)</param>
	/// <param name="pwd">密码</param>
	/// <returns></returns>
    private bool NeedFpLogin(ref string fpTemplates, ref string fpUserIds, CESTypeConnState st, string loginName, bool mustLoginWithFp, string pwd, ref CESEnum_LoginErrResult loginErrResult)
	{
		//返回的指纹模版采用","号分隔

		//首先判断登录界面是否可以使用指纹登录(数据实时)
		if (!GetHome(st).UseFingerPrint)
		{
			return false;
		}
		//是否有可用用户
		bool needCheckFp = false;

		// Returns true only when fingerprint login is enabled, candidate rows exist and at least
		// one template is found. A blank name lists every user whose LoginCheckType matches "2". A
		// named user is checked only when forced by the caller or when the user exists and no
		// password was sent, and it then needs 1 or 2 among its comma-separated check types.
		BOTable obo = new BOTable();
		obo.Connect(st, "", "", "");
		obo.SetTableName("ES_v_User", "", "", "", "");
		obo.AddField("UserId", ESDataTypes.ESdtInt, "", "", 0);
		obo.AddField("FpTemplate1", ESDataTypes.ESdtvarchar, "", "", 0);
		obo.AddField("FpTemplate2", ESDataTypes.ESdtvarchar, "", "", 0);
		obo.AddField("LoginCheckType", ESDataTypes.ESdtvarchar, "", "", 0);
		obo.AddField("UserLogin", ESDataTypes.ESdtvarchar, "", "", 0);

		if (string.IsNullOrEmpty(loginName))
		{
			obo.SetFilter("LoginCheckType", "2", "like", null, false);
			obo.GetList(false, "UserId,LoginCheckType,FpTemplate1,FpTemplate2","" ,false, 0, false);
			needCheckFp = true;
		}
		else
		{ //用户存在不存在在0804逻辑中进行判断
			if (mustLoginWithFp || (loginErrResult != CESEnum_LoginErrResult.kLoginUserNotExists && string.IsNullOrEmpty(pwd)))
			{ //登录用户存在时才需要检查是否需要指纹登录
				obo.SetFilter("UserLogin", loginName, "=", null, false);
				obo.GetOne("UserId,LoginCheckType,FpTemplate1,FpTemplate2", false);
				string loginCheckType = obo.GetFldText("LoginCheckType");
				if (Pubfunc.f_itemExists("1", loginCheckType, ",") || Pubfunc.f_itemExists("2", loginCheckType, ","))
				{
					needCheckFp = true;
				}
			}
		}

		if (!needCheckFp)
		{
			return false;
		}

		if (obo.RecordNum <= 0)
		{
			return false;
		}

		string fpTemplate;

		// Each non-empty template is appended to fpTemplates, and in the same step its row's
		// UserId is appended to fpUserIds.
		for (int i = 0; i < obo.RecordNum; i++)
		{

			fpTemplate = obo.GetFldText("FpTemplate1", i);
			if (!string.IsNullOrEmpty(fpTemplate))
			{
				Pubfunc.f_appItemToList(fpTemplate, ref fpTemplates, ",", true);
				Pubfunc.f_appItemToList(obo.GetFldValue<int>("UserId", i).ToString(), ref fpUserIds, ",", true);
			}

			fpTemplate = obo.GetFldText("FpTemplate2", i);
			if (!string.IsNullOrEmpty(fpTemplate))
			{
				Pubfunc.f_appItemToList(fpTemplate, ref fpTemplates, ",", true);
				Pubfunc.f_appItemToList(obo.GetFldValue<int>("UserId", i).ToString(), ref fpUserIds, ",", true);
			}
		}
		if (!string.IsNullOrEmpty(fpTemplates))
		{
			loginErrResult = CESEnum_LoginErrResult.kLoginNeedFp;
			return true;
		}
		else
		{
			// Candidates without any stored template end the login with 24614.
			ThrowError(24614);
		}
		return false;
	}

	public void SendVerCode(string userName, int userId, string mobilePhone, string verCode, int validPeriod)
	{
		// The SMS text uses the login title, or resource R21216 when the title is empty, and goes
		// into the ESSystem queue at priority 6 in waiting state. Empty text throws, while a
		// failed push only records the error, which LoginAuth then replaces with code 15.
		CESType_SmSend sm = new CESType_SmSend();

		RenteRelQ q = new RenteRelQ();
		CESTypeConnState st1 = m_oConnState;
		st1.db = "ESSystem";
		q.Connect(st1, "", "");

		ESSysSettingRepo oSetR = new ESSysSettingRepo();
		oSetR.Connect(st1, "", "");
		string title = oSetR.GetOption(false).LoginTitle;

		RenteRelSettingRepo mSmsSettingRepo = new RenteRelSettingRepo();
		mSmsSettingRepo.Connect(st1,"","");
		string mytest = mSmsSettingRepo.MakeSmsTxt(0, title == "" ? ResourceExternal.LoadResString("R21216", "") : title, verCode, validPeriod, st1.loginInfo.appName);


		if (string.IsNullOrEmpty(mytest))
		{
			ThrowError(mSmsSettingRepo.ErrInfo);
		}

		sm.AppId = m_oConnState.loginInfo.appId;
		sm.MobilePhone = mobilePhone;
		sm.Pri = 6;
		sm.UserId = userId;
		sm.SmText = mytest;
		sm.SmType = CESEnum_SmType.smVerify;
		sm.State = CESEnum_SmState.smwait;
		sm.UserName = userName;
		sm.CreTime = DateTime.Now;

		if (!q.Push(sm))
		{
			SetErr(q.ErrInfo);
		}
	}

	public void SendEmailVerCode(string userName, int userId, string email, string verCode, int validPeriod)
	{
		// Subject and body come from resource templates with the same title fallback, and the send
		// runs on a new thread, so the login returns without waiting and send errors are not
		// reported back.
		ESSysSettingRepo oSetR = new ESSysSettingRepo();
		oSetR.Connect(st, "", "");
		string title = oSetR.GetOption(false).LoginTitle;

		string mailContent = ResourceExternal.ErrMsg2(21213,
					(title == "" ? ResourceExternal.LoadResString("R21216", "") : title), verCode, validPeriod.ToString());
		string mailSubject = ResourceExternal.ErrMsg2(21241,
					(title == "" ? ResourceExternal.LoadResString("R21216", "") : title));

        System.Threading.Thread th = new System.Threading.Thread(SendEmail);
        th.Start(new CESType_mail() { MailTo = email, Subject = mailSubject, Body = mailContent });

    }

	/// <summary>
	/// 发送邮箱
	/// </summary>
	public void SendEmail(object _mail)
	{
		// Takes an object so it can be a thread start; any other argument type is ignored.
		var mail = _mail as CESType_mail;
		if (mail == null)
		{
			return;
		}

		ESMailQ q = new ESMailQ();
		q.Connect(st, "ESSystem", "");
		q.SendOneEmail(mail.MailTo, mail.Subject, mail.Body);

	}

	private ESHome GetHome(CESTypeConnState st)
	{
		// After the first load the st argument is ignored. A failed load throws with the
		// repository's error.
		if (m_oHome != null)
		{
			return m_oHome;
		}

		ESHomeRepo oHomeRepo = new ESHomeRepo();
		oHomeRepo.Connect(st, "", "");
		m_oHome = oHomeRepo.GetOne(false, false);
		if (m_oHome == null)
		{
			ThrowError(oHomeRepo.ErrInfo);
		}

		return m_oHome;
	}

}
