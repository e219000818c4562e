/*
 * Keeps user accounts in the ES_User table, with password history in the ES_UserPwdHis sub table,
 * and turns rows into ESUser1 objects. Init_ registers the columns, and each later call filters,
 * reads or writes them through the shared MainTable. Lookups run GetOne, then _GetOne, then
 * _GetData and the base GetOne, and finally _GetBO on row 0. Password change checks the old
 * password and the policy before it writes the new one and a history row. Accounts can be locked
 * and unlocked in one database or through ESSystem. SMS and email codes are first stored with an
 * expiry by SetVerCode or SetEmailVerCode, and later checked by VerifyCode or VerifyEmailCode.
 */
using System;
using CLDBCommon;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace ES
{
    /// <summary>
    /// Repository over the user tables. MainTable filters and values persist between calls on one
    /// instance, so most public methods clear them before setting their own.
    /// </summary>
    public class ESUser1Repo : BOSet
    {
        private const int cstErrStart = 1100;

        #region 初始化

        /// <summary>
        /// Left empty because ESUser1 objects are built by _GetBO and no row is filled from an
        /// object here.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
        /// <summary>
        /// Init_ runs in the constructor, so every column name used below is registered before the
        /// first query or update.
        /// </summary>
        public ESUser1Repo()
        {
            Init_();
        }

        /// <summary>
        /// Declares the main table, its columns, its two AddAk columns and the password-history sub
        /// table with its link to the main row. Every field name passed later to SetFilter,
        /// SetFldValue or GetFldValue refers to a column added here.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_User", "ES_v_User", "", "", "");

            AddFldInMain("UserId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("UType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_UType));
            AddFldInMain("BuiltIn", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_BuiltIn));
            AddFldInMain("DeptId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DeptNo", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DeptName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_DeptName), "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DeptFullName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Path", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FirstName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("LastName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("UserName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_UserName), "", 300, false, CESEnum_SysId.none, false, "", "", 0, true);
            AddFldInMain("DispName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_DispName), "", 300);
            AddFldInMain("UserLogin", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50);
            AddFldInMain("UserPwd", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("MobilePhone", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_MobilePhone), "", 200);
            AddFldInMain("Email", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_Email), "", 50);

            AddFldInMain("PwdDate", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("AccState", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_AccState));
            AddFldInMain("RegState", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("LockDate", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Domain", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("LdDn", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("IpList", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("MacList", ESDataTypes.Text, "", "", 500);
            AddFldInMain("SynLogin", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ExitOnNewLogin", ESDataTypes.Int);

            AddFldInMain("IsOuter", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OCompany", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("OAddress", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("OZipcode", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("OTelephone", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("PwdNoChange", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            AddFldInMain("UseOtpAuth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OtpTokenId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("NoAgent", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ImId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("ImSignature", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("AddPwd", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("RoleNames", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_RoleNames), "", 2000);
            AddFldInMain("LoginCheckType", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);

            AddFldInMain("FpEnabled", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_FpEnabled), "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FpGathered", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_FpGathered));
            AddFldInMain("SmsVerify", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_SmsVerify));
            AddFldInMain("SmsVCode", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("SmsVCodeTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            AddFldInMain("EmailVerify", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_User_EmailVerify));
            AddFldInMain("EmailVCode", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("EmailVCodeTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("WxAccount", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_User_WxAccount), "", 100);
            AddFldInMain("LstLoginTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OrdNum", ESDataTypes.Int, "", "", 0);
            AddFldInMain("WxUserId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
            AddFldInMain("DingUserId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
            AddFldInMain("FsUserId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);

            AddFldInMain("OpenId", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            AddFldInMain("UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("FpTemplate1", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true);
            AddFldInMain("FpTemplate2", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true);
            AddFldInMain("SleepMn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("LinkId", ESDataTypes.Int);
            AddFldInMain("AddPwdType", ESDataTypes.Int);
            AddFldInMain("PwdType", ESDataTypes.Int);
            AddFldInMain("P2", ESDataTypes.Text);

            // UserLogin and UserName are registered with AddAk. They are also the columns
            // GetOne(string, ...) filters on for esByNo and esbyname.
            MainTable.AddAk("UserLogin");
            MainTable.AddAk("UserName");

            // Password history is a One2Many sub table of the user. ChgPwd adds a row to it and
            // _CheckPwd reads its rows newest first.
            AddSubTable("ES_UserPwdHis", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_UserPwdHis", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserPwdHis", "CreTime", ESDataTypes.ESDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserPwdHis", "Pwd", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserPwdHis", "PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserPwdHis", "UpdTime", ESDataTypes.ESDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);

            // Joins ES_UserPwdHis.UserId to the main UserId, passing Enum_DelAction.cascade as the
            // first action.
            AddFk("ES_UserPwdHis", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);

        }
        #endregion

        #region public方法

        /// <summary>
        /// 根据ID查ESUser对象
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="dba"></param>
        /// <returns></returns>
        public ESUser1 GetOne(int userId, IDBAccessor dba = null)
        {
            // Filters and values left by an earlier call are cleared, so only the UserId filter
            // applies to this read.
            ClearFilter();
            ClearValues();
            MainTable.SetFilter("UserId", userId);
            // Returns null when no row matches or the read fails, with the reason left in ErrInfo
            // by _GetData.
            return _GetOne(dba);
        }
        /// <summary>
        /// Error codes that _GetData reports when a lookup returns no row.
        /// </summary>
        private enum ErrCode
        {
            user_not_found = 1131,
            user_found_error = 1109,
            can_not_delete_super_of_other_user = 1107,
            can_not_delete_logon_user = 1185,
            Undefined = -1
        }
        /// <summary>
        /// Runs the base read and returns true only when at least one row came back. Exceptions are
        /// caught and stored through SetErr, so callers see false instead of an exception.
        /// </summary>
        private bool _GetData(IDBAccessor dba = null, bool mainPkOnly = false, string mainFlds = "")
        {
            try
            {
                if (dba != null)
                {
                    // With a caller's accessor, the read joins that transaction, so it sees rows
                    // that transaction has not yet committed.
                    JoinTrans(dba);
                }
                // When the base read itself fails, false is returned here without any code of this
                // method.
                if (!GetOne(mainPkOnly, "", mainFlds))
                {
                    return false;
                }
                // Zero rows splits into two cases, depending on whether the base read left an
                // error description.
                if (MainTable.RecordNum == 0)    //未检索到对象
                {
                    //MainTable.RecordNum=0，有可能是检索数据库出现错误（表不存在，列有错误等）
                    if (ErrInfo.ErrDescription != "")
                    {
                        // The base error is kept inside the message. For example, description "x"
                        // with number 208 becomes "x(208)" under code 1109.
                        SetErr((int)ErrCode.user_found_error, (ErrInfo.ErrDescription + "(" + ErrInfo.ErrNumber.ToString() + ")"));
                    }
                    else
                    {
                        // A clean read with no match is reported as user_not_found, code 1131.
                        SetErr((int)ErrCode.user_not_found);
                    }

                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }

        /// <summary>
        /// name or login
        /// </summary>
        /// <param name="nameOrLogin"></param>
        /// <param name="keyName"></param>
        /// <param name="dba"></param>
        /// <param name="mainFlds"></param>
        /// <returns></returns>
        public ESUser1 GetOne(string nameOrLogin, CESEnum_KeyName keyName, IDBAccessor dba = null, string mainFlds = "")
        {

            // Clearing first means no filter from an earlier lookup narrows this one.
            ClearFilter();
            ClearValues();
            // Each key kind chooses exactly one column to filter on, and nameOrLogin is compared
            // against that column.
            switch (keyName)
            {
                case CESEnum_KeyName.esbyname:
                    MainTable.SetFilter("UserName", nameOrLogin);
                    break;
                case CESEnum_KeyName.esByNo:
                    MainTable.SetFilter("UserLogin", nameOrLogin);
                    break;
                case CESEnum_KeyName.esByDingUserId:
                    MainTable.SetFilter("DingUserId", nameOrLogin);
                    break;
                case CESEnum_KeyName.esByWxUserId:
                    MainTable.SetFilter("WxUserId", nameOrLogin);
                    break;
                case  CESEnum_KeyName.esByWxMiniOpenId:
                    MainTable.SetFilter("OpenId", nameOrLogin);
                    break;
                case CESEnum_KeyName.esByFsUserId:
                    MainTable.SetFilter("FsUserId", nameOrLogin);
                    break;
                default:
                    // Unknown key kinds filter on UserId 0. That leads to the no-row path, so the
                    // caller gets null and user_not_found.
                    MainTable.SetFilter("UserId", 0);	//根据主键查（0找不到，用于返回一个空对象）
                    break;
            }
            // mainFlds restricts which main columns are read. ChgPwd uses it to load only the key
            // and password columns.
            return _GetOne(dba,false, mainFlds);
        }

        /// <summary>
        /// Returns null on any failure and otherwise builds the object from row 0 only. If the
        /// filter matches several rows, the rest are ignored.
        /// </summary>
        private ESUser1 _GetOne(IDBAccessor dba = null, bool mainPkOnly = false, string mainFlds = "")
        {
            try
            {
                if (!_GetData(dba,mainPkOnly,mainFlds))
                {
                    return null;
                }
                return _GetBO(0);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 根据index位置,从BOTable中获取BO
        /// </summary>
        /// <param name="index"></param>
        /// <returns>返回获取的ESUser1对象</returns>
        private ESUser1 _GetBO(int index = 0)
        {
            // Marks the object as existing in the database. Integer flag columns become true only
            // when they equal 1, so 0, 2 or any other value gives false. Enum properties receive
            // the raw integer by cast.
            ESUser1 o = new ESUser1
            {
                ExistsInDB = true,
                Id = MainTable.GetFldValue<int>("UserId", index),
                UType = (CESEnum_UserType)MainTable.GetFldValue<int>("UType", index),
                BuiltIn = (MainTable.GetFldValue<int>("BuiltIn", index) == 1 ? true : false),
                FirstName = MainTable.GetFldValue<string>("FirstName", index),
                LastName = MainTable.GetFldValue<string>("LastName", index),
                Name = MainTable.GetFldValue<string>("UserName", index),
                DispName = MainTable.GetFldValue<string>("DispName", index),
                Login = MainTable.GetFldValue<string>("UserLogin", index),
                PwdInDB = MainTable.GetFldValue<string>("UserPwd", index),
                PwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", index),
                PwdMd5SM4 = MainTable.GetFldValue<string>("P2", index),
                MobilePhone = MainTable.GetFldValue<string>("MobilePhone", index),
                PwdDate = MainTable.GetFldValue<DateTime>("PwdDate", index),
                AccState = MainTable.GetFldValue<int>("AccState", index),
                RegState = MainTable.GetFldValue<int>("RegState", index),
                Domain = MainTable.GetFldValue<string>("Domain", index),
                LdDn = MainTable.GetFldValue<string>("LdDn", index),
                IpList = MainTable.GetFldValue<string>("IpList", index),
                MacList = MainTable.GetFldValue<string>("MacList", index),
                SynLogin = (MainTable.GetFldValue<int>("SynLogin", index) == 1 ? true : false),
                SleepMn = MainTable.GetFldValue<int>("SleepMn", index),
                UseOtpAuth = (MainTable.GetFldValue<int>("UseOtpAuth", index) == 1 ? true : false),
                OtpTokenId = MainTable.GetFldValue<string>("OtpTokenId", index)
            };

            MainTable.GetFldValue<string>("LoginCheckType", index);
            // The remaining columns are assigned after the initializer and follow the same
            // equal-to-1 rule for flags.
            o.SmsVerify = (MainTable.GetFldValue<int>("SmsVerify", index) == 1 ? true : false);
            o.Email = MainTable.GetFldValue<string>("Email", index);
            o.EmailVerify = (MainTable.GetFldValue<int>("EmailVerify", index) == 1 ? true : false);
            o.ExitOnNewLogin = (MainTable.GetFldValue<int>("ExitOnNewLogin", index) == 1 ? true : false);

            // Id_0, Name_0 and Login_0 keep the key values as they were read, before any later
            // change to Id, Name or Login on the object.
            o.Id_0 = o.Id;
            o.Name_0 = o.Name;
            o.Login_0 = o.Login;

            o.LinkId = MainTable.GetFldValue<int>("LinkId", index);
            return o;
        }

        #region 修改密码、解锁等

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="oldPwd"></param>
        /// <param name="newPwd"></param>
        /// <param name="userLogin"></param>
        /// <returns></returns>
        public bool ChgPwd(string oldPwd, string newPwd, string userLogin, IDBAccessor dba = null, bool reset = false)
        {
            // Set by BeginTrans when this call opens a transaction. It is passed to CommitTrans
            // and, in finally, to EndTrans, so every exit after BeginTrans goes through EndTrans.
            bool trans = false;
            try
            {
                ClearValues();
                MainTable.SetFilter("UserLogin", userLogin);
                // GetOne clears the filter again and filters on UserLogin itself. It loads only
                // the listed columns and runs outside any caller transaction.
                var user = GetOne(userLogin, CESEnum_KeyName.esByNo,null,"UserId,UserPwd,UserName,UserLogin,PwdType,P2");
                if (user == null)
                {
                    return false;
                }
                // With reset true the old password is not checked, so only the policy and history
                // rules in _CheckPwd stand between the caller and the change.
                if (!reset)
                {
                    if (!user.VerifyPwd(oldPwd))
                    {
                        // Error 1129 is raised when the old password does not verify. Nothing has
                        // been written at this point.
                        SetErr(1129);
                        return false;
                    }
                }

                // Policy and history checks run before the transaction opens, so a rejected
                // password leaves no transaction and no data change.
                if (!_CheckPwd(newPwd, user.Id))
                {
                    return false;
                }

                BeginTrans(ref trans);
                // The three stored columns are read back from user only after Pwd is assigned.
                // UserPwd, PwdType and P2 therefore hold whatever the object has after that
                // assignment.
                user.Pwd = newPwd;
                MainTable.SetFldValue("UserPwd", user.PwdInDB);
                MainTable.SetFldValue("PwdType", user.PwdType);
                MainTable.SetFldValue("P2", user.PwdMd5SM4);
                // PwdDate is sent as the database's current-time expression in plain text, so the
                // server clock stamps it, not this process.
                MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), valueState: Enum_FldValueState.plainText);
                // The history row receives the same stored password and type as the main row.
                // CreTime is not set here.
                BOTable tb = SubTable("ES_UserPwdHis");
                tb.SetFldValue("UserId", user.Id);
                tb.SetFldValue("Pwd", user.PwdInDB);
                tb.SetFldValue("PwdType", user.PwdType);

                // Only the four listed columns are written. The row is the user that _CheckPwd
                // reloaded into MainTable through GetOne(userId).
                if (!MainTable.Update2DB(-1, "", "UserPwd,PwdDate,PwdType,P2"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // The history insert runs in the same transaction as the update, so a failure here
                // returns before commit.
                if (!tb.Add2DB(-1, "UserId,Pwd,PwdType",false,-1,false,true))
                {
                    SetErr(tb.ErrInfo);
                    return false;
                }
                // When the connection has no logged-in user (userId 0), the changed user's id,
                // login and name are filled in so the log entry below carries an identity.
                if(m_oConnState.loginInfo.userId == 0 )
                {
                    m_oConnState.loginInfo.userId = user.Id;
                    m_oConnState.loginInfo.userLogin = user.Login;
                    m_oConnState.loginInfo.userName = user.Name;
                }
                // Message 1130 is used both as the action and as the text of the log entry.
                DBHelper.LogAction(new ESLogItem(GetErrMsg(1130), GetErrMsg(1130), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), m_oDba, m_oConnState);
               
                // The result is the commit result. Every earlier return of false leaves the
                // transaction to EndTrans in finally.
                return CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// Returns true only when the user exists, a login rule is available, the rule accepts pwd
        /// and pwd matches none of the recent history entries. Each failure leaves its error in
        /// ErrInfo.
        /// </summary>
        private bool _CheckPwd(string pwd, int userId)
        {
            ESGlobalSafeRepo _safeSetting = new ESGlobalSafeRepo();

            // GetOne clears and refills MainTable with this user's row. ChgPwd's later update
            // depends on that row being loaded.
            ESUser1 user = GetOne(userId);
            if (user == null)
            {
                return false;
            }

            // The password policy is ESSystem's, where the administrator saves it.
            _safeSetting.Connect(m_oConnState, "ESSystem");

            // A null rule means the settings could not be read, and the settings repository's
            // error is copied over.
            CESType_LoginRule loginRule = _safeSetting.GetLoginRule();
            if(loginRule == null)
            {
                SetErr(_safeSetting.ErrInfo);
                return false;
            }

            // The rule's own check decides whether pwd meets the configured format, and its error
            // is passed on.
            if (!loginRule.CheckLoginPwd(pwd))
            {
                SetErr(loginRule.ErrInfo);
                return false;
            }

            string pwdInDb = "";
            // 检查是否与历史密码相同
            if (loginRule.PwdCycle != 0)
            {
                var pwdHisRepo = SubTable("ES_UserPwdHis");
                pwdHisRepo.ClearValuesAndFilter();
                pwdHisRepo.SetFilter("UserId", userId);
                CESEnum_PwdType pwdType;
                // Rows are ordered by CreTime descending, so the loop below sees the newest
                // passwords first.
                var rs = pwdHisRepo.GetRs(false,"", "CreTime desc");
                int pwdHisForCompare = rs.rowCount;
                // Only the newest PwdCycle entries are compared. For example, 5 history rows with
                // PwdCycle 3 compare the 3 newest, while 2 rows with PwdCycle 3 compare both.
                if (pwdHisForCompare > loginRule.PwdCycle)
                {
                    pwdHisForCompare = loginRule.PwdCycle;
                }
                if (pwdHisForCompare > 0)
                {
                    for (int i = 0; i < pwdHisForCompare; i++)
                    {
                        pwdType = (CESEnum_PwdType)rs.get_fieldsInt("PwdType");
                        pwdInDb = rs.get_fieldsText("Pwd");
                        // Each entry is verified with its own stored PwdType, so entries saved
                        // under different password types are still compared the way they were
                        // stored.
                        if (ESUser1._VerifyPwd(pwd, pwdInDb, pwdType))
                        {
                            // A match with any compared entry rejects the new password with custom
                            // message 1127.
                            SetErr(GetErrMsg(1127), CESEnum_ErrType.Customed);
                            return false;
                        }
                        rs.MoveNext();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 锁定用户
        /// </summary>
        /// <returns></returns>
        internal bool LockUser(string userLogin)
        {
            // Locks the account whose UserLogin equals userLogin by setting AccState to 1 and
            // LockDate to the database's current time. It is called for each application database
            // by LockGlobalUser.
            bool trans = false;
            try
            {
                MainTable.ClearValues();
                MainTable.SetFldValue("AccState", 1);
                MainTable.SetFldValue("LockDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), valueState: Enum_FldValueState.plainText);
                // UserLogin is given with userLogin as both the new and the third argument, and
                // Update2DB below is told to use UserLogin as its key column.
                MainTable.SetFldValue("UserLogin", userLogin, userLogin);

                base.BeginTrans(ref trans);
                if (!MainTable.Update2DB(-1, "UserLogin", "AccState,LockDate"))
                {
                    return false;
                }
                // The lock is logged as action 1123 with message 1141 formatted with the login. A
                // failed log write returns before commit.
                if (!LogAction(1123, GetErrMsg(1141, userLogin), CESEnum_AppNo.Service, CESEnum_LogType.UserOperation, ""))
                {
                    return false;
                }

                return base.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                // Exceptions come back as a custom error that carries the method name and the
                // exception message.
                SetErr("Error in User.LockUser: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        #endregion

        #region 设置验证码
        /// <summary>
        /// 内部验证验证码
        /// </summary>
        /// <param name="userLogin"></param>
        /// <param name="verCode"></param>
        /// <param name="errorInfo">错误码</param>
        /// <returns></returns>
        public bool VerifyCode(string userLogin, string verCode, ref CESEnum_LoginErrResult errorInfo)
        {
            // Filtering on both login and code means a wrong code returns no row and ends in
            // kloginVerCodeErr. Only the filter is cleared here.
            MainTable.ClearFilter();
            MainTable.SetFilter("UserLogin", userLogin);
            MainTable.SetFilter("SmsVCode", verCode);

            if (!MainTable.GetOne("SmsVCodeTime"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // A row exists only when the stored code matched the entered one under the database's
            // own comparison.
            if (MainTable.RecordNum > 0)
            {
                ESSysSettingRepo ssRepo = new ESSysSettingRepo();
                ssRepo.Connect(m_oConnState);
                cESSysSetting sysSetting = ssRepo.GetOption();

                // Unless the type is UserHideFix or case is ignored, the stored code is compared
                // again in C# with case counted. The result then no longer depends on how the
                // database compares text.
                if (sysSetting.SmsVerifyType != CESEnum_SmsVerifyType.UserHideFix)
                {
                    if (!sysSetting.SmsVerifyIgnoreCase)
                    {
                        // For example, stored "ab12" and entered "AB12" fail here, with error
                        // 21212.
                        if (string.Compare(MainTable.GetFldText("SmsVCode"), verCode, false) != 0)
                        {
                            errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
                            SetErr(21212);
                            return false;
                        }
                    }

                }

                // The stored expiry is compared with the local clock of this process, while it was
                // set from the database clock, so the two clocks must agree for the valid
                // period to hold; a code is valid only while the stored time is strictly later
                // than now.
                if (DateTime.Compare(Convert.ToDateTime(MainTable.GetFldText("SmsVCodeTime")), DateTime.Now) > 0)
                {
                    return true;
                }
                else
                {
                    // An expired code gets a different result value and error 21215, so callers
                    // can tell expiry from a wrong code.
                    errorInfo = CESEnum_LoginErrResult.kloginVerCodeExpireTime;
                    SetErr(21215);
                    return false;
                }
            }
            else
            {
                // No matching row is reported as a wrong code, error 21212.
                errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
                SetErr(21212);
                return false;
            }
        }

        /// <summary>
        /// 设置邮箱验证码
        /// </summary>
        /// <param name="userLogin"></param>
        /// <param name="validPeriod"></param>
        /// <param name="verCode"></param>
        /// <returns></returns>
        public bool SetEmailVerCode(string userLogin, int validPeriod, ref string verCode)
        {
            // Creates a code with Pubfunc.RandomNumber(6) and returns it through verCode. It
            // stores the code with an expiry validPeriod minutes after the database's current
            // time. There is no catch, so exceptions reach the caller after finally runs EndTrans.
            bool trans = false;

            try
            {
                verCode = Pubfunc.RandomNumber(6);

                // The current-time expression is built in the database's own dialect, so the
                // expiry comes from the server clock.
                string sysTime = dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime);

                MainTable.ClearValues();
                MainTable.SetFldValue("UserLogin", userLogin, userLogin);
                MainTable.SetFldValue("EmailVCode", verCode);
                // Kingbase and GBase get interval arithmetic. For validPeriod 5 the value is
                // timestamp'<now>' + '5 MINUTE'::INTERVAL, and on other databases it is
                // DATEADD(MINUTE, 5, <now>).
                if (DBMSType2 == CLDBCommon.DBMSTypes.Kingbase || DBMSType2 == CLDBCommon.DBMSTypes.GBase)
                {
                    MainTable.SetFldValue("EmailVCodeTime", $"timestamp'{sysTime}' + '{validPeriod.ToString()} MINUTE'::INTERVAL", valueState: Enum_FldValueState.plainText);
                }
                else
                {
                    MainTable.SetFldValue("EmailVCodeTime", "DATEADD(MINUTE, " + validPeriod.ToString() + ", " + sysTime + ")", valueState: Enum_FldValueState.plainText);
                }

                base.BeginTrans(ref trans);
                // Only EmailVCode and EmailVCodeTime are written, on the row matched by UserLogin.
                if (!MainTable.Update2DB(-1, "UserLogin", "EmailVCode,EmailVCodeTime"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                if (!base.CommitTrans(ref trans))
                {
                    return false;
                }

                return true;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// 校验邮箱验证码
        /// </summary>
        /// <param name="userLogin"></param>
        /// <param name="verCode"></param>
        /// <param name="errorInfo"></param>
        /// <returns></returns>
        public bool VerifyEmailCode(string userLogin, string verCode, ref CESEnum_LoginErrResult errorInfo)
        {
            // Same flow as VerifyCode, but without the system setting lookup or the case-sensitive
            // recheck. The code only has to match through the database filter.
            MainTable.ClearFilter();
            MainTable.SetFilter("UserLogin", userLogin);
            MainTable.SetFilter("EmailVCode", verCode);

            if (!MainTable.GetOne("EmailVCodeTime"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (MainTable.RecordNum > 0)
            {

                // The stored expiry must be strictly later than the local time. A stored time
                // equal to now counts as expired.
                if (DateTime.Compare(Convert.ToDateTime(MainTable.GetFldText("EmailVCodeTime")), DateTime.Now) > 0)
                {
                    return true;
                }
                else
                {
                    // Expiry and mismatch use the email-specific result values, with errors 21215
                    // and 21212.
                    errorInfo = CESEnum_LoginErrResult.kloginEmailVerCodeExpireTime;

                    SetErr(21215);

                    return false;
                }
            }
            else
            {
                errorInfo = CESEnum_LoginErrResult.kloginEmailVerCodeErr;

                SetErr(21212);

                return false;
            }
        }
        #endregion

        #region 解锁用户
        /// <summary>
        /// Prepares MainTable to update the user with id userId. When exactly one row for that id
        /// is already loaded, it leaves the values in place. Otherwise it clears them and sets
        /// UserId.
        /// </summary>
        private void _SetUserId(int userId, bool withOld = true)
        {
            if (MainTable.RecordNum == 1 && MainTable.GetFldValue<int>("UserId") == userId)
            {
                return;
            }
            MainTable.ClearValues();
            if (withOld)
            {
                // With withOld, the id is also given as the third argument, the same way LockUser
                // passes UserLogin, while Update2DB is later called with an empty key list.
                MainTable.SetFldValue("UserId", userId, (object)userId);
            }
            else
            {
                MainTable.SetFldValue("UserId", userId);
            }
        }

        /// <summary>
        /// 本地解锁
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool UnlockUser(int userId, string userName = "")
        {
            bool trans = false;
            try
            {
                //设置操作用户的id
                _SetUserId(userId);

                //lock states
                MainTable.SetFldValue("AccState", 0);
                // LockDate is marked isNull, so the update writes NULL and not the text "null".
                MainTable.SetFldValue("LockDate", "null", valueState: Enum_FldValueState.isNull);

                base.BeginTrans(ref trans);
                // Only AccState and LockDate are written, so other columns of a row loaded earlier
                // stay as they are.
                if (!MainTable.Update2DB(-1, "", "AccState,LockDate"))
                {
                    return false;
                }

                // The log names the user by userName, or by the id as text when no name is given.
                if (!LogAction(1146, GetErrMsg(1146, (userName == "" ? userId.ToString() : userName)), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation, ""))
                {
                    return false;
                }

                return base.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.UnlockUser: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }
        #endregion

        /// <summary>
        /// 全局数据库锁定用户
        /// </summary>
        /// <param name="userLogin"></param>
        /// <returns></returns>
        public bool LockGlobalUser(string userLogin)
        {
            bool trans = false;
            // The current database is saved before the switch. It is used to skip that database in
            // the loop, to prefix the log text and to reconnect in finally.
            string thisDb = st.db;
            try
            {
                // The first lock is applied to the user row in ESSystem.
                Connect(st, "ESSystem");

                MainTable.ClearValues();
                MainTable.SetFldValue("AccState", 1);
                MainTable.SetFldValue("LockDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), valueState: Enum_FldValueState.plainText);
                MainTable.SetFldValue("UserLogin", userLogin, userLogin);

                base.BeginTrans(ref trans);
                if (!MainTable.Update2DB(-1, "UserLogin", "AccState,LockDate"))
                {
                    return false;
                }

                ESSysLogRepo logRepo = new ESSysLogRepo();
                logRepo.Connect(st, "ESSystem");
                // The log entry goes to ESSystem. Its text starts with the original database name,
                // and its action text is message 1141 with "[]" removed.
                logRepo.Add(new ESLogItem(GetErrMsg(1141, "").Replace("[]", ""), thisDb + ": " + GetErrMsg(1141, userLogin), CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation, ""));
                // ESSystem's change is committed before the loop. Each later LockUser call then
                // runs its own transaction in its target database.
                bool committed = base.CommitTrans(ref trans);

                BOTable t = new BOTable();
                t.Connect(st, "ESSystem");

                // Lists the Db column of every ES_Application row to find the application
                // databases.
                t.SetTableName("ES_Application", "", "", "", "");
                t.AddField("Db", ESDataTypes.Text);
                if (!t.GetList())
                {
                    ThrowError(t.ErrInfo);
                }
                // With no application rows, the method returns true at this point.
                if (t.RecordNum == 0)
                {
                    return true;
                }

                string dbName = "";
                for (int i = 0; i < t.RecordNum; i++)
                {
                    dbName = t.GetFldText("Db", i);

                    // An ordinal, case-sensitive comparison skips the database the caller was on.
                    // LockUser's result is not checked, and the value returned is the ESSystem
                    // commit result.
                    if (String.CompareOrdinal(dbName, thisDb) != 0)
                    {
                        Connect(st, dbName);

                        LockUser(userLogin);
                    }
                }
                return committed;
            }
            catch (Exception ex)
            {
                SetErr("Error in User.LockGlobalUser: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
                // The caller's original database connection is restored on every exit path,
                // including after exceptions.
                Connect(st, thisDb);
            }
        }

        /// <summary>
        /// 全局解锁
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool UnlockGlobalUser(int userId, string userName = "")
        {
            bool trans = false;
            // The original database is kept only for the log text and for reconnecting in finally.
            // Unlike LockGlobalUser, only ESSystem's row is updated.
            string thisDb = st.db;
            try
            {
                Connect(st, "ESSystem");

                // _SetUserId runs after the switch to ESSystem. It keeps MainTable values only
                // when they already hold exactly this user's single row.
                _SetUserId(userId);

                MainTable.SetFldValue("AccState", 0);
                MainTable.SetFldValue("LockDate", "null", valueState: Enum_FldValueState.isNull);

                base.BeginTrans(ref trans);
                if (!MainTable.Update2DB(-1, "", "AccState,LockDate"))
                {
                    return false;
                }

                ESSysLogRepo logRepo = new ESSysLogRepo();
                logRepo.Connect(st, "ESSystem");
                // The log text is the database name, message 1146 and the user name or id in
                // brackets.
                logRepo.Add(new ESLogItem(GetErrMsg(1146, "").Replace("[]", ""), thisDb + ": " + GetErrMsg(1146, "") + " [" + (userName == "" ? userId.ToString() : userName) + "]", CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation, ""));

                return base.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.UnlockGlobalUser: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(trans);
                Connect(st, thisDb);
            }
        }

        /// <summary>
        /// 根据userLogin生成验证码。
        /// </summary>
        /// <param name="userLogin"></param>
        /// <param name="validPeriod"></param>
        /// <param name="verCode"></param>
        /// <returns></returns>
        public bool SetVerCode(string userLogin, int validPeriod, ref string verCode)
        {
            // Same steps as SetEmailVerCode but for SmsVCode and SmsVCodeTime, the columns
            // VerifyCode later filters on and reads.
            bool trans = false;

            try
            {
                verCode = Pubfunc.RandomNumber(6);

                string sysTime = dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime);

                MainTable.ClearValues();
                MainTable.SetFldValue("UserLogin", userLogin, userLogin);
                MainTable.SetFldValue("SmsVCode", verCode);
                if (DBMSType2 == CLDBCommon.DBMSTypes.Kingbase || DBMSType2 == CLDBCommon.DBMSTypes.GBase)
                {
                    // For validPeriod 10 the Kingbase or GBase value is timestamp'<now>' + '10
                    // MINUTE'::INTERVAL. Other databases get DATEADD(MINUTE, 10, <now>).
                    MainTable.SetFldValue("SmsVCodeTime", $"timestamp'{sysTime}' + '{validPeriod.ToString()} MINUTE'::INTERVAL", valueState: Enum_FldValueState.plainText);
                }
                else
                {
                    MainTable.SetFldValue("SmsVCodeTime", "DATEADD(MINUTE, " + validPeriod.ToString() + ", " + sysTime + ")", valueState: Enum_FldValueState.plainText);
                }

                base.BeginTrans(ref trans);
                if (!MainTable.Update2DB(-1, "UserLogin", "SmsVCode,SmsVCodeTime"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                // A failed commit returns false. verCode has already been set by then, so a caller
                // must check the result before sending the code.
                if (!base.CommitTrans(ref trans))
                {
                    return false;
                }

                return true;
            }
            finally
            {
                EndTrans(trans);
            }

        }
        #endregion
    }
}
