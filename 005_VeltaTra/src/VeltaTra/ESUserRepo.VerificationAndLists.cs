/*
 * Implements password-expiry checks, e-mail and SMS verification codes, fingerprint and option
 * saves, and user lists for a user repository that can run against its own database or the
 * "ESSystem" database. Several methods look a user up by login and, when LinkId is positive,
 * reconnect this repository to ESSystem. Those that capture orgDB reconnect to it in a finally
 * block, so the connection switch is shared state every later step depends on. Writes follow
 * ClearValues, SetFldValue, BeginTrans, Update2DB and CommitTrans, with EndTrans in finally. List
 * methods set filters on MainTable or sub views and turn rows into ESUsers, while the recordset
 * methods build SQL text and join in additional-property columns that are flagged to show in
 * lists.
 */
using System;
using System.Linq;
using CLDBCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Data.Common;
using System.Security.Principal;

    /// <summary>
    ///  用户表 的存取实现
    /// </summary>
    public partial class ESUserRepo : BOSet
    {
        //检查密码是否将过期
        //返回0剩余天数 -1永不过期
        public int GetPwExpireDay(int userId, int promptDays=7)
        {
            //获取登录策略

            ESGlobalSafeRepo safeSet = new ESGlobalSafeRepo();
            // The login policy is always read from ESSystem, whatever database this repository is
            // on.
            safeSet.Connect(this.st, "ESSystem", "");
            ESUser user =this.GetOne(userId);
            // A linked user (LinkId > 0) is reloaded by login from an ESSystem-connected
            // repository, so PwdDate comes from the linked account and not the local row.
            if (user.LinkId > 0)
            {
                ESUserRepo userSet = new ESUserRepo();
                userSet.Connect(this.st, "ESSystem", "");
                user = userSet.GetOne(user.Login, CESEnum_KeyName.esByNo);
            }
            CESType_LoginRule safe = safeSet.GetLoginRule();
            // A missing login rule is not treated as "never expires"; it throws with the policy
            // repository's error text.
            if (safe == null)
            {
                throw new Exception(safeSet.ErrDescription);
            }

            // A PwdMaxDay of zero or less means passwords never expire, which falls through to -1.
            if (safe.PwdMaxDay > 0)
            {
                // Days left until expiry. Example: PwdDate 85 days ago and PwdMaxDay 90 gives 5
                // days, which is returned with promptDays 7; with 10 days left the result is -1,
                // meaning no prompt yet. An already expired password gives a negative count.
                var ts = (user.PwdDate.AddDays(safe.PwdMaxDay)) - DateTime.Today;

                var day= ts.Days > promptDays ? -1 : ts.Days;
                // DateTime.Today has no time part but PwdDate may have one, so expiry later today
                // gives Days 0 with positive ticks. Example: expiry at 15:00 today leaves about 15
                // hours, which is reported as 1. The result stays 0 only when expiry falls exactly
                // at today's midnight.
                if (day == 0 && ts.Ticks > 0)
                {
                    day = 1;
                }
                return day;

            }
            return -1;
        }

        public bool SendVerCodeByEmail(string userLogin, string verCode,bool checkFeature= true)
        {
            //临时切换
            string orgDB = this.st.db;
            // orgDB is taken before any reconnect so the finally block can restore it. linkId
            // stays 0 until a user is found, so early returns do not reconnect.
            int linkId = 0;

            try
            {
                ESUser user=this.GetOne(userLogin, CESEnum_KeyName.esByNo, null,false,false,false,false,"UserId,UserPwd,UserName,LinkId");
                // An unknown login returns false without setting an error.
                if (user == null)
                {
                    return false;
                }
                linkId = user.LinkId;
                if (user.LinkId > 0)
                {
                    // From here on MainTable queries run against ESSystem's user table.
                    this.Connect(this.st, "ESSystem", "");
                }
                // Filters are cleared so that only the login filter applies when the e-mail
                // address is read.
                this.ClearFilter();

                MainTable.SetFilter("UserLogin", userLogin);

                if (!MainTable.GetOne("UserId,Email"))
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                }

                // A successful query with no matching row is reported as a custom error that
                // carries the login.
                if (MainTable.RecordNum == 0)
                {
                    this.SetErr(1176, CESEnum_ErrType.Customed, userLogin);
                    return false;
                }

                // A blank address stops the send with its own error before any mail work is done.
                if (MainTable.GetFldText("Email") == "")
                {
                    this.SetErr(1191, CESEnum_ErrType.Customed, userLogin);
                    return false;
                }
                var email = MainTable.GetFldText("Email");
                ESHomeRepo mon = new ESHomeRepo();
                // The SMTP switch is read from the original database (orgDB), not from ESSystem,
                // even for linked users; checkFeature is passed through to GetOne.
                mon.Connect(m_oConnState, orgDB, "");
                if (!mon.GetOne(checkFeature, false).UseSmtp)
                {
                    this.SetErr(1192);
                    return false;
                }

            
                ESSysSettingRepo sysSet = new ESSysSettingRepo();
                sysSet.Connect(this.st, "", "");
                // The login title from these settings goes into the message body.
                cESSysSetting sysSetting = sysSet.GetOption(false);

                // Subject and body come from message resources. The body gets the login title, or
                // resource R21216 when the title is empty, then the code, then the literal "5".
                var appTitle = this.GetErrMsg(1193, userLogin);
               
                var body = GetErrMsg2(21213, (string.IsNullOrEmpty(sysSetting.LoginTitle) ? ResourceExternal.LoadResString("R21216", "") : sysSetting.LoginTitle), verCode, "5");

                ESMailQ mail = new ESMailQ();
                mail.Connect(m_oConnState, "ESSystem", "");
                // The mail is handed to the ESSystem mail queue. On failure the queue's error is
                // copied and false is returned.
                if (!mail.SendOneEmail(email, appTitle, body))
                {
                    this.SetErr(mail.ErrInfo);
                    return false;
                }


                return true;
            }
            finally
            {
                // The original database is restored only when a switch to ESSystem happened, and
                // this also runs after early returns.
                if (linkId > 0)
                {
                    this.Connect(this.st, orgDB, "");
                }

            }

        }

        #region 手机验证码

        /// <summary>
        /// 设置验证码+验证码超时时间 
        /// </summary>
        /// <param name="userLogin"></param>
        /// <param name="validPeriod"></param>
        /// <returns></returns>
        public bool SetVerCode(string userLogin, int validPeriod, ref string verCode, ref bool sendSMS)
        {
            // tr records whether a transaction is open; EndTrans in finally closes it on every
            // exit path.
            bool tr = false;
            string orgDB = this.st.db;
            int linkId = 0;

            try
            {
                ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");
                if (user == null)
                {
                    // An unknown login returns false with no error set and leaves verCode
                    // unchanged.
                    return false;
                }
                linkId = user.LinkId;
                if (user.LinkId > 0)
                {
                    this.Connect(this.st, "ESSystem", "");
                }
               
                //启用验证码时
                //生成验证码随机数
                ESSysSettingRepo sysSet = new ESSysSettingRepo();
                // The settings repository uses m_oConnState rather than st, as the neighbouring
                // methods do.
                sysSet.Connect(this.m_oConnState, "", "");
                cESSysSetting sysSetting = sysSet.GetOption(false);
                // SmsVerifyType picks the generator: 1 gives RandomString and 2 gives
                // RandomNumberStr, both of length SmsVerifyLength. Any other type uses
                // RandomNumber, with length SmsVerifyLength when positive and 6 otherwise.
                if (sysSetting.SmsVerifyType == 1)
                {
                    verCode = Pubfunc.RandomString(sysSetting.SmsVerifyLength);
                }
                else if (sysSetting.SmsVerifyType == 2)
                {
                    verCode = Pubfunc.RandomNumberStr(sysSetting.SmsVerifyLength);
                }
                else
                {
                    //兼容老版本
                    if (sysSetting.SmsVerifyLength > 0)
                    {
                        verCode = Pubfunc.RandomNumber(sysSetting.SmsVerifyLength);
                    }
                    else
                    { 
                        verCode = Pubfunc.RandomNumber(6);
                    }
                }

                //保存用户验证码信息
                string dateSql = this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime);
                // Values are cleared so no earlier field values reach the update. UserLogin is
                // given as both old and new value because it is the update key.
                this.MainTable.ClearValues();
                this.MainTable.SetFldValue("UserLogin", userLogin, userLogin);
                this.MainTable.SetFldValue("SmsVCode", verCode);
                // The expiry is computed by the database clock, not the application clock. The
                // expression text is passed with the plainText state. Example: validPeriod 5 gives
                // DATEADD(MINUTE, 5, <current-time function>) on non-PostgreSQL databases.
                if (this.DBMSType2 == CLDBCommon.DBMSTypes.ktPostgreSQL || this.DBMSType2 == CLDBCommon.DBMSTypes.ktRedShift)
                {
                    this.MainTable.SetFldValue("SmsVCodeTime", $"timestamp'{dateSql}' + '{validPeriod.ToString()} MINUTE'::INTERVAL", 0, false, null, Enum_FldValueState.plainText);
                }
                else
                {
                    this.MainTable.SetFldValue("SmsVCodeTime", "DATEADD(MINUTE, " + validPeriod.ToString() + ", " + dateSql + ")", 0, false, null,
                         Enum_FldValueState.plainText);
                }
                
                // Only the code update runs inside the transaction; the policy read after it does
                // not.
                BeginTrans(ref tr);
                // The row is matched by UserLogin and only SmsVCode and SmsVCodeTime are written.
                if (!this.MainTable.Update2DB(-1, "UserLogin", "SmsVCode,SmsVCodeTime"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
                else
                {
                    // A failed commit returns false; the finally block still calls EndTrans.
                    if (!CommitTrans(ref tr))
                        return false;
                }


                //业务特性方案
                ESGlobalSafeRepo safeSet = new ESGlobalSafeRepo();
                // The user is read again, and linkId is overwritten from it, so this fresh value
                // decides whether finally reconnects.
                ESUser userInfo = GetOne(userLogin, CESEnum_KeyName.esByNo);
                linkId = userInfo.LinkId;
                safeSet.Connect(this.m_oConnState, "ESSystem", "");
        
                CESType_LoginRule safe = safeSet.GetLoginRule();
                // sendSMS comes from the ESSystem login policy. verCode has already been set
                // through ref by this point.
                sendSMS = safe.ResetPwdBySMS;
                return true;
            }
            finally
            {
                // The transaction is closed before the original database is reconnected.
                EndTrans(tr);
                if (linkId > 0)
                {
                    this.Connect(this.st, orgDB, "");
                }

            }

        }
        
        /// <summary>
        /// 是否通过手机验证码重置
        /// </summary>
        /// <param name="userLogin"></param>
        /// <returns></returns>
        public bool GetResetPwdBySMS(string userLogin)
        {
            // A linked user switches this repository to ESSystem before the policy read, and
            // nothing here reconnects it afterwards.
            ESUser user = GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");
            if (user == null)
            {
                return false;
            }
            int linkId = user.LinkId;
            if (user.LinkId > 0)
            {
                this.Connect(this.st, "ESSystem", "");
            }
            //获取登录策略
            ESGlobalSafeRepo safeSet = new ESGlobalSafeRepo();
            // The policy itself is always read from ESSystem.
            safeSet.Connect(this.m_oConnState, "ESSystem", "");
           
            CESType_LoginRule safe = safeSet.GetLoginRule();
            return safe.ResetPwdBySMS;
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <returns></returns>
        public void SendVerCode(string userName, int userId, string mobilePhone, string verCode, int validPeriod)
        {
           
            CESType_SmSend smSend = new CESType_SmSend();

            RenteRelQ smQ = new RenteRelQ();
            // The database name on state is set to ESSystem before the queue, settings and
            // SMS-text repositories connect with it.
            var state = this.m_oConnState;
            state.db = "ESSystem";
            smQ.Connect(state, "", "");

            //事实上是登录界面的系统名称
            ESSysSettingRepo sysSet = new ESSysSettingRepo();
            sysSet.Connect(state, "", "");
            // The login-screen title becomes the sender title; an empty title falls back to
            // resource R21216 on the next line.
            string title = sysSet.GetOption(false).LoginTitle;

            RenteRelSettingRepo Smsmon = new RenteRelSettingRepo();
            Smsmon.Connect(state, "", "");
            // MakeSmsTxt receives 0, the title, the code, the validity period and the app name. A
            // null or empty result throws with that repository's error.
            string txt = Smsmon.MakeSmsTxt(0, ((title == "" ? ResourceExternal.LoadResString("R21216", "") :title)), verCode, validPeriod, state.loginInfo.appName);
            if (string.IsNullOrEmpty(txt))
                this.ThrowError(Smsmon.ErrInfo);
            smSend.AppId = this.m_oConnState.loginInfo.appId;
            smSend.MobilePhone = mobilePhone;
            // The message is queued as a verification SMS in the waiting state, stamped with local
            // time and the caller's appId.
            smSend.Pri = 6;
            smSend.UserId = userId;
            smSend.SmText = txt;
            smSend.SmType = CESEnum_SmType.smVerify;
            smSend.State = CESEnum_SmState.smwait;

            smSend.UserName = userName;
            smSend.CreTime = DateTime.Now;

            // The method returns nothing, so a failed push is visible only through the error state
            // set here; callers must check it.
            if (!smQ.Push(smSend))
                this.SetErr(smQ.ErrInfo);

          
        }
        /// <summary>
        /// 验证短信验证码
        /// </summary>
        public bool VerifyCode(string userLogin, string verCode, ref CESEnum_LoginErrResult errorInfo)
        {

            //临时切换
            string orgDB = this.st.db;
            // The same linked-user switch and restore pattern as SetVerCode applies, so the code
            // is checked in the database where it was stored.
            int linkId = 0;
            try
            {
                ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false,"UserId,UserPwd,UserName,LinkId");
                if (user == null)
                {
                    return false;
                }
                linkId = user.LinkId;
                if (user.LinkId > 0)
                {
                    this.Connect(this.st, "ESSystem", "");
                }


                // Login and code are both filters, so finding a row means the code matched. Only
                // SmsVCodeTime is read back.
                this.MainTable.ClearFilter();
                //只能用用户名
                this.MainTable.SetFilter("UserLogin", userLogin, "=", "");
               
                
                this.MainTable.SetFilter("SmsVCode", verCode, "=", "");
                if (!this.MainTable.GetOne("SmsVCodeTime", false))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    // A query failure returns false without touching errorInfo.
                    return false;
                }
                else
                {
                    if (this.MainTable.RecordNum > 0)
                    {
                        // The stored expiry is parsed with Convert.ToDateTime and compared with
                        // local DateTime.Now. Example: expiry 10:05 checked at 10:04 gives Compare
                        // > 0 and success; at 10:05 or later the code counts as expired.
                        if (DateTime.Compare(Convert.ToDateTime(this.MainTable.GetFldText("SmsVCodeTime")), DateTime.Now) > 0)
                        {
                            return true;
                        }
                        else
                        {
                            errorInfo = CESEnum_LoginErrResult.kloginVerCodeExpireTime;
                            this.SetErr(21215);
                            return false;
                        }
                    }
                    else
                    {
                        // No matching row means a wrong code or login, which is reported
                        // separately from expiry.
                        errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
                        this.SetErr(21212);
                        return false;
                    }
                }
            }
            finally
            {
                if (linkId > 0)
                {
                    this.Connect(this.st, orgDB, "");
                }

            }

        }

        #endregion


        public bool VerifyPwdExpried(ESUser user,bool loginByPwd = false)
        {
			//获取登录策略
            ESGlobalSafeRepo safeSet = new ESGlobalSafeRepo();
            // The login policy is read from ESSystem, as in GetPwExpireDay.
            safeSet.Connect(this.st, "ESSystem", "");
			CESType_LoginRule safe = safeSet.GetLoginRule();

            // Expiry is checked only when PwdMaxDay > 0, and only for password logins or when
            // PwdExpNotLogin is set; otherwise the result is false.
            if (safe.PwdMaxDay > 0)
            {
                if (loginByPwd || safe.PwdExpNotLogin)
                {
                    // Expired means the expiry date is strictly before today. Example: PwdDate 90
                    // days ago with PwdMaxDay 90 expires today, which is not yet expired; the next
                    // day it is.
                    return user.PwdDate.AddDays(safe.PwdMaxDay) < DateTime.Today;
                }
            }

            return false;
        }

     
		/// <summary>
		/// 保存指纹模板临时值
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="mainFp"></param>
		/// <param name="addFp"></param>
		/// <returns></returns>
		public bool SetFpTmp(int userId, string userName, string mainFp, string addFp)
        {
            // Earlier values are cleared before UserId is set as key on the main table and on
            // ES_UserOption.
            ClearValues();
            bool tr = false;
            try
            {
                // 设置指纹临时值
                MainTable.SetFldValue("UserId", userId, userId, 0);
                // The main row gets only the FpGathered flag; both templates go to the
                // ES_UserOption sub table for the same UserId.
                MainTable.SetFldValue("FpGathered", 1);

                BOTable userOptions=SubTable("ES_UserOption");
                userOptions.ClearValues();
                userOptions.SetFldValue("UserId", userId, userId, 0);
                userOptions.SetFldValue("FpTemplate1", mainFp);
                userOptions.SetFldValue("FpTemplate2", addFp);

                // Both updates and the log entry share one transaction, and the method returns the
                // commit result.
                BeginTrans(ref tr);
                MainTable.Update2DB(-1, "", "FpGathered");
                userOptions.Update2DB(-1, "", "FpTemplate1,FpTemplate2");

                // The action is logged with message 1199 and the text of message 1198 formatted
                // with userName.
                LogAction(1199, GetErrMsg(1198, userName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                return CommitTrans(ref tr);

            }
            catch (Exception ex)
            {
                // Any exception becomes a custom error and false; EndTrans in finally closes the
                // open transaction.
                SetErr("Error in User.SetFpTmp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(tr);
            }
        }

        #region get user
        /// <summary>
        /// 通过角色名检查
        /// 返回检查后的角色名，使用逗号分隔
        /// </summary>
        /// <param name="deptId"></param>
        /// <param name="roleNames"></param>
        /// <returns></returns>
        public string getRoleDeptScope(int deptId, string roleNames)
        { 
            // The check runs in the database function fCheckRoles with deptId and roleNames as
            // parameters. SQL Server needs the dbo schema prefix, other systems call it
            // unqualified.
            string sql = "select dbo.fCheckRoles(?,?) as roleNames";
            if (this.m_oDba.DBMSType != CLDBCommon.DBMSTypes.ktSQLServer)
            {
                sql = "select fCheckRoles(?,?) as roleNames";
            }
            var coll = new CLDBCommon.cESParams();
            DBHelper.SetCol(ref coll, "deptId", deptId, CLDBCommon.ESDataTypes.ktInt);
            DBHelper.SetCol(ref coll, "roleNames", roleNames, CLDBCommon.ESDataTypes.ktString);
            CLDBCommon.IESRecordset rs = null;
            try
            {
                rs = this.m_oDba.ExecQuery(sql, coll);
                string code = "";
                // The first column of the first row is returned; an empty result set yields "".
                if (!rs.eof)
                {
                    code = rs.get_fieldsText(0);
                }

                return code;

            }
            catch (Exception e)
            {
                // Errors are recorded and "" is returned, the same value as an empty result.
                this.SetErr($"Error in ESUser.getRoleDeptScope: {e.Message}", CESEnum_ErrType.Customed);
                return "";
            }
            finally
            {
                // The recordset is disposed on every path, including after exceptions.
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        public bool CheckMustChgPwd(int userId, ref bool mustChg)
        {
            // False means only that the user was not found or the view query failed; the answer
            // itself is returned in mustChg.
            var user = GetOne(userId);
            if(user == null) {
                return false;
            }
            if(user.LinkId > 0) {
                CLDBCommon.IESRecordset rs = null;
                try
                {
						// A linked user is checked against ESSystem's ES_GlobalSafe. A row is
						// returned when a first-login change is required and the user never logged
						// in, or when a password rule is active (PwdMinLen > 0 or PwdCharset not
						// '000') and the password is empty. Only UType 0 and 2 are included.
						string sql="select u.UserId,UserLogin,LstLoginTime,ChgPwdAtFstLogin from ES_User u, ESSystem..ES_GlobalSafe s where ((s.ChgPwdAtFstLogin=1 and u.LstLoginTime is null) or ((s.PwdMinLen>0 or s.PwdCharset!='000') and (u.UserPwd is null or u.UserPwd = ''))) and (u.UType=0 or u.UType=2) and userid="+userId.ToString();
						// "ESSystem.." is SQL Server's database-default-schema form; other systems
						// get "ESSystem." instead.
						if (this.m_oDba.DBMSType != CLDBCommon.DBMSTypes.ktSQLServer)
							sql = sql.Replace("ESSystem..", "ESSystem.");

                    rs = this.m_oDba.ExecQuery(sql, new CLDBCommon.cESParams());
                    // Any returned row means a change is required.
                    mustChg = !rs.eof;
                }
                finally
                {
                    if (rs != null)
                    {
                        rs.Dispose();
                    }
                }
            }
            else {
                // Unlinked users go through the ES_v_UserMustChgPwd view, where any row for the id
                // means a change is required.
                BOTable vTable = this.SubTable("ES_v_UserMustChgPwd");
                vTable.SetFilter("UserId", userId);
                if (!vTable.GetOne())
                {
                    this.SetErr(vTable.ErrInfo);
                    return false;
                }
                mustChg = vTable.RecordNum > 0;
            }

            return true;

        }

        public bool SetLoginTime(int userId)
        {
            bool tr = false;
            try
            {
                this.ClearValues();
                this.MainTable.SetFldValue("UserId", userId, userId, 0);
                // The login time is the database's current-time function, passed as plainText. A
                // non-null LstLoginTime is what the first-login test in CheckMustChgPwd looks at.
                this.MainTable.SetFldValue("LstLoginTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null,
                    Enum_FldValueState.plainText);

                BeginTrans(ref tr);
                // Only LstLoginTime is written, keyed by UserId.
                if (!MainTable.Update2DB(-1, "", "LstLoginTime"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
                else
                {
                    return CommitTrans(ref tr);
                }
            }
            finally
            {
                EndTrans(tr);
            }

        }

        /// <summary>
        /// 保存首页隐藏的BannerId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="bannerIds"></param>
        /// <returns></returns>
        public bool SetHiddenBanners(int userId, string bannerIds)
        {
            try
            {
                this.ClearValues();
                this.MainTable.SetFldValue("UserId", userId, userId, 0);


                // Each comma-separated id becomes row i of ES_UserBanner. Example: "3,7" gives row
                // 0 with BannerId 3 and row 1 with BannerId 7. An empty string sets no rows before
                // the sub table is saved.
                if (bannerIds != "")
                {
                    string[] values = bannerIds.Split(',');
                    var tb = SubTable("ES_UserBanner");

                    for (int i = 0; i < values.Length; i++)
                    {
                        tb.SetFldValue("UserId", userId, i);
                        // A non-numeric id makes int.Parse throw; the catch block turns this into
                        // an error and false.
                        tb.SetFldValue("BannerId", int.Parse(values[i]), i);
                    }
                }

                return this.UpdateSubTable("ES_UserBanner", true,"");

	            
            }
            catch(Exception e)
            {
                this.SetErr("Error in User.SetHiddenBanners: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        public bool GetHiddenBanners(int userId, ref string bannerIds)
        {

            try
            {
                 // bannerIds is reset first, so every failure path leaves it empty.
                 bannerIds = "";
                var tb = SubTable("ES_UserBanner");
                tb.ClearFilter();
                tb.SetFilter("UserId", userId);
              
                if (!tb.GetList())
                {
                    this.SetErr(tb.ErrInfo);
                    return false;
                }
                // A user with no hidden banners is a success with an empty string.
                if (tb.RecordNum == 0)
                {
                    return true;
                }

                string tmpRetType = "";
                for (int i = 0; i < tb.RecordNum; i++)
                {
                    // Every id is prefixed with a comma, so ",3,7" becomes "3,7" after the first
                    // character is dropped.
                    tmpRetType += "," + tb.GetFldText("BannerId", i);
                }
                //去掉开始的。
                bannerIds = tmpRetType.Substring(1);
                return true;
            }
            catch (Exception e)
            {
                this.SetErr("Error in User.GetHiddenBanners: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 保存资源包界面是否显示子目录的资源
        /// </summary>
        public bool SetOptionShowSubDirFile(int userId, bool selected)
        {
            bool tr = false;
            try
            {
                var userMon = this.SubTable("ES_UserOption");
                userMon.ClearValues();
                userMon.SetFldValue("UserId", userId, userId, 0);
                // The flag is stored as 1 or 0 in ES_UserOption, and only that column is updated.
                userMon.SetFldValue("ShowSubDirFile", selected ? 1 : 0);

                BeginTrans(ref tr);
                userMon.Update2DB(-1, "", "ShowSubDirFile");
                return CommitTrans(ref tr);
            }
            catch (Exception e)
            {
                this.SetErr("Error in User.SetOptionShowSubDirFile: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(tr);
            }

        }

        /// <summary>
        /// 在权限时使用。
        /// </summary>
        public ESUsers GetList(string roleName = "", int roleId = 0, int uType = -1, string deptIds = "",
            bool withSubDept = false, string inUserIds = "", bool validOnly = false, int mgrId = 0, bool withPwd = false,
            bool needRoleNames = true, bool getAddProp = false)
        {
            // Values and filters are reset so that filters from earlier calls do not pile up.
            ESUsers list = new ESUsers();
            ClearValuesAndFilter();
            // A uType of -1 or below applies no user-type filter.
            if (uType >= 0) {
                this.MainTable.SetFilter("UType", uType); 
            }
            if (validOnly)
            {
                // Valid users are those whose AccState is below astDenied, with the built-in
                // WxUser login excluded.
                this.MainTable.SetFilter("AccState", (int)CESEnum_AccSate.astDenied,"<");
                //排除内置微信公众号账户。
                this.MainTable.SetFilter("UserLogin", "WxUser","<>");
            }

            // The first id sets an "in" filter and the rest are added to it. Example: "4,9"
            // filters UserId in (4, 9); a non-numeric id throws from int.Parse.
            if (inUserIds != "")
            {
                string[] ids = inUserIds.Split(',');
                this.MainTable.SetFilter("UserId",int.Parse(ids[0]),"in");
                for (int i = 1; i< ids.Length; i++)
                {
                    this.MainTable.AddValue2Filter("UserId", int.Parse(ids[i]));
                }
            }

            if (deptIds != "")
            {
                string[] ids = deptIds.Split(',');
                // With sub departments the first id is matched against Path wrapped in dots;
                // otherwise DeptId is filtered with "in" over all the ids.
                if (withSubDept)
                {
                    this.MainTable.SetFilter("Path", "."+ids[0] + ".", "like");
                    for (int i = 1; i < ids.Length; i++)
                    {
                        this.MainTable.AddValue2Filter("Path", ids[i]);
                    }
                }
                else { 
                    this.MainTable.SetFilter("DeptId",int.Parse(ids[0]), "in");
                    for (int i = 1; i < ids.Length; i++)
                    {
                        this.MainTable.AddValue2Filter("DeptId", int.Parse(ids[i]));
                    }
                }
            }

            // A role name or id filters through the ES_v_UserRole sub view, and a non-zero mgrId
            // filters through ES_v_UserMgr.
            bool useRoleTable = (roleName != "" || roleId != 0);
            if (useRoleTable)
            {
                //角色+用户之间关联。
                BOTable roleTable = this.SubTable("ES_v_UserRole");
                //用户名，角色+用户中间表都有此字段
                if (roleName != "")
                {                   
                    roleTable.SetFilter("RoleName", roleName);                   
                }
                if (roleId != 0)
                {
                    roleTable.SetFilter("RoleId", roleId);
                }
            }

            //管理员特殊单元
            if(mgrId!= 0)
            {
                //用户与特殊单元
                BOTable roleTable = this.SubTable("ES_v_UserMgr");
                roleTable.SetFilter("MgrId", mgrId);
            }

            // The column list grows with the options. AD users or uType -1 add Domain, LDAP or -1
            // adds LdDn, and withPwd adds the password columns.
            string flds =
                "UserId,UserLogin,UserName,DeptNo,DeptId,DeptName,DeptFullName,BuiltIn,AccState,Path,OrdNum,Email";


                if (needRoleNames)
                {
                    flds += ",RoleNames";
                }

            flds += ",MobilePhone,WxUserId,DingUserId,FsUserId";
            //域名
            if (uType == (int)(CESEnum_UserType.AD) || uType == -1)
            {
                flds += ",Domain";
            }
            //LDAP
            if (uType == (int)(CESEnum_UserType.LDAP) || uType == -1)
            {
                flds += ",LdDn,MobilePhone";
            }

            //返回密码
            if (withPwd)
            {
                flds += ",UserPwd,PwdType,P2";
            }

            //增加3个属性
            flds += ",DispName,FirstName,LastName";

            //禁止非管理员登录时自动同步ES注册表
            flds += ",SynLogin";

            //用户多实例时,显示ES账户对应的本机账户名称
            flds += ",LinkId";

            //2020-9-3 自定义登录策略
            flds += ",IpList,ExitOnNewLogin,PwdNoChange,NoAgent,SmsVerify,EmailVerify";

            string ordBy = "OrdNum,UserId";
            // The first argument is true only when neither the role nor the manager sub view has a
            // filter. Null is returned on failure.
            if (!this.GetList(!useRoleTable && mgrId == 0, false, ordBy, true, flds))
            {
                return null;
            }

            //应注意，如有重名，可能会丢记录。
            this._GetListFromTable(ref list);
            // Additional properties are loaded into the same list only on request.
            if (getAddProp)
            {
                this.GetAddProp(ref list);
            }

            return list;
        }

        /// <summary>
        /// 获取所有用户，用于企业网盘中使用，给各个单位的管理员发电子邮箱
        /// </summary>
        /// <returns></returns>
        public ESUsers GetAll()
        {
            ESUsers list = new ESUsers();
            // No filters are set, so every user row is loaded.
            ClearValuesAndFilter();

            if(!this.MainTable.GetList()){
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }

            for(int i = 0; i < MainTable.RecordNum; i++){
                var userMod =_GetBO(i, false);
                // The list is keyed by lower-cased login together with the user id, unlike
                // _GetListFromTable, which keys by UserName.
                list.Add(userMod.Login.ToLower(),userMod, userMod.Id);
            }

            return list;
        }


        /// <summary>
        /// 在权限时使用。
        /// </summary>
        public ESUsers GetAllDesigner(int myUserId, int myDeptId,int myOrgId)
        {
            ESUsers list = new ESUsers();
            string flds = "UserId,UserLogin,UserName,DeptId,DeptNo,DeptName,DeptFullName,BuiltIn,Path";
            ClearValuesAndFilter();
            // Role flags IsAdmin and IsDesigner are filtered through the ES_v_UserSysRole sub
            // view.
            BOTable sysRoleMon = this.SubTable("ES_v_UserSysRole");
            ESGlobalSafeRepo safeMon = new ESGlobalSafeRepo();
            // The ACL rule is read from ESSystem only when the calling user is linked; otherwise,
            // and when myUserId is 0, the connect call gets an empty database name.
            if (myUserId == 0)
            {
                safeMon.Connect(this.m_oConnState, "", "");
            }
            else
            {
                ESUser myUser = this.GetOne(myUserId);
                if (myUser.LinkId > 0)
                {
                    safeMon.Connect(this.m_oConnState, "ESSystem", "");
                }
                else
                {
                    safeMon.Connect(this.m_oConnState, "", "");
                }
            }

            
            var aclRule = safeMon.GetAclRule();
			// DgnScope 1 returns only administrators.
			if (aclRule.DgnScope == 1)
			{
                //用户能管理的对象范围，只有admin 可以操作
                ClearValuesAndFilter();
                sysRoleMon.SetFilter("IsAdmin", 1);
                if (!this.GetList(false,false,"", true, flds))
                {
                    return null;
                }
				this._GetListFromTable(ref list);
                return list;
			}
			// With ExcludeAdmin set, administrators are loaded into the list first. Designers
			// added later are skipped when their UserName is already present.
			if (aclRule.ExcludeAdmin)
			{
                ClearValuesAndFilter();
                sysRoleMon.SetFilter("IsAdmin", 1);
                if (!this.GetList(false, false, "", true, flds))
                {
                    return null;
                }
				this._GetListFromTable(ref list);
            }

            // Filters are reset, then only designers are selected for the main query.
            ClearValuesAndFilter();
			sysRoleMon.SetFilter("IsDesigner", 1);
			// DgnScope 2 narrows designers by DgnDeptSet: 0 means no limit, 1 matches Path against
			// myDeptId, and 2 filters ES_v_DeptOrg by myOrgId. Any other DgnScope applies no
			// scope.
			if (aclRule.DgnScope == 2)
			{
				//用户能管理的对象范围
				switch (aclRule.DgnDeptSet)
				{
					case 0: break; // None //不限制
					case 1: // MyOrg
						this.MainTable.SetFilter("Path", "."+myDeptId.ToString()+".", "like");
						break;
					case 2:// MyUnit 
						BOTable orgMon = this.SubTable("ES_v_DeptOrg");
						orgMon.SetFilter("orgId", myOrgId);
						break;
				}
			}


            if (!this.GetList(false, false, "", true, flds))
            {
                return null;
            }

            //应注意，如有重名，可能会丢记录。
            this._GetListFromTable(ref list);

            return list;
        }

        private void _GetListFromTable(ref ESUsers list)
        {
            string str = "";
            // Every MainTable row is visited, and the first row for each UserName wins. _GetBO
            // builds the user object from row i.
            for (int i = 0; i< this.MainTable.RecordNum; i++)
            {
                str = this.MainTable.GetFldText("UserName", i);
                if (!list.ContainsKey(str))
                {
                    var userMod = _GetBO(i, false);
                    list.Add(str, userMod, userMod.Id);
                }

            }
        }

        /// <summary>
        /// 在权限时使用。
        /// </summary>
        public ESUsers GetAllInDepts(string deptIds, bool withSubDept = false)
        {
            // This delegates to GetList with no role filter and uType -1, so users of every type
            // in the given departments are returned.
            return this.GetList("", 0, -1, deptIds, withSubDept);
        }


        /// <summary>
        /// 返回某部门的所有人员数据集list/add。用于前端数据展示
        /// </summary>
        public IESRecordset GetRs(int deptId)
        {
            BOTable bo = this.SubTable("ES_v_UserRs");
            bo.ClearFilter();
            // Users are matched by a dotted department id inside Path, ordered by OrdNum then
            // UserId.
            bo.SetFilter("Path", "." + deptId.ToString() + ".", "like");

            IESRecordset rs = bo.GetRs(false, 
                "UserId,UserName,UserLogin,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc,FpEnabled,FpGathered,UTypeDesc,LinkIdDesc", "OrdNum,UserId");
            // A null recordset copies the view's error and is still returned as null.
            if (rs == null)
            {
                this.SetErr(bo.ErrInfo);

            }
            return rs;
        }

		/// <summary>
		/// 用户列表里要显示附加属性列, 不分页, 其他的和GetRs相同
		/// </summary>
		public IESRecordset GetRsInDepts(string deptIds, ref string addpropCols, ref string addpropPicCols, bool withDisabled = true)
		{
			// An empty department list is refused with error 21218 rather than returning all
			// users.
			if (string.IsNullOrEmpty(deptIds))
			{
				this.SetErr(21218);
				return null;
			}

            string fieldList = "UserId,UserName,UserLogin,DispName,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc,FpEnabled,FpGathered,UTypeDesc,LinkIdDesc,LinkId,DeptFullName,NotSynLogin,ExitOnNewLogin,SmsVerify,EmailVerify";
			string flds = this.SubTable("ES_v_UserRs").FldNames(EnumFldPrefix.none, true, false, false, false, fieldList, true, false, false, true, false, true);

			string addPropColsFull = "";
			string joinString = "";

			// Additional-property columns and their join clause come back through ref; addpropCols
			// and addpropPicCols go to the caller.
			this.GetAddPropShowInList(ref addPropColsFull, ref joinString, ref addpropCols, ref addpropPicCols);

			if (!string.IsNullOrEmpty(addPropColsFull))
			{
				flds = $"{flds},{addPropColsFull}";
			}

			string sql = $"select {flds}";
			sql += " from ES_v_UserRs";

			if (!string.IsNullOrEmpty(joinString))
			{
				sql = $"{sql} {joinString}";
			}

			string filter = "";
			string[] deptIdArr = deptIds.Split(',');
			for (int i = 0; i < deptIdArr.Length; i++)
			{
				// Each department id becomes an OR'ed Path condition with quotes doubled. Example:
				// "3,8" gives Path like '%.3.%' or Path like '%.8.%'.
				Pubfunc.f_appItemToList("Path like '%." + deptIdArr[i].Replace("'", "''") + ".%'", ref filter, " or ", true);
			}

			//disabled
			if (!withDisabled)
			{
				// Excluding disabled users brackets the department conditions first so the AND
				// applies to all of them.
				filter = "(" + filter + ") and AccState<>" + (int)CESEnum_AccSate.astDenied + " ";
			}

			sql = $"{sql} where {filter}";

			string ordBy = "OrdNum,UserId";
			sql = $"{sql} order by {ordBy}";
                
            var conn = this.m_oDba;
            // The whole result is returned without paging, and query errors are not recorded on
            // this repository.
            return conn.ExecQuery(sql);
		}

		/// <summary>
		/// 功能同getrs, 只是多加了翻页和附加属性
		/// </summary>
		public IESRecordset GetRs(string deptIds, string filter, ref int rowCount, ref string addpropCols, ref string addpropPicCols, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0, bool dispNameAsAlias = true, bool withDisabled = true)
		{
			if (string.IsNullOrEmpty(deptIds))
			{
				this.SetErr(21218);
				return null;
			}

			BOTable bo = this.SubTable("ES_v_UserRs");
			// dispNameAsAlias is passed on to FldNames for building the column list.
			string flds = bo.FldNames(EnumFldPrefix.none, true, false, false, false, "UserId,UserName,UserLogin,DispName,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc,FpEnabled,FpGathered,OrdNum,UTypeDesc,DeptId,LinkIdDesc,LinkId,DeptFullName,NotSynLogin,ExitOnNewLogin,SmsVerify,EmailVerify", dispNameAsAlias, false, false, true, false, true);
			string fromSql = "ES_v_UserRs";
			string filterSql = "";

			//按部门过滤
			string[] deptIdArr = deptIds.Split(',');
			for (int i = 0; i < deptIdArr.Length; i++)
			{
				Pubfunc.f_appItemToList("Path like '%." + deptIdArr[i].Replace("'", "''") + ".%'", ref filterSql, " or ", true);
			}

			//按用户名称/工号/手机号/办公电话过滤
			if (!string.IsNullOrEmpty(filter))
			{
                 string usrfilter = "";
				// Quotes are doubled, but no wildcards are added: the caller's text is the LIKE
				// pattern as given. Example: "Li%" matches values starting with "Li".
				string filterLiteral = filter.Replace("'", "''");
				// In SQL, '''' is a literal holding one quote, so the quote character is the LIKE
				// escape.
				Pubfunc.f_appItemToList("UserName like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("UserLogin like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("DeptName like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("RoleNames like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("MobilePhone like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("Email like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("WxAccount like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);
				Pubfunc.f_appItemToList("DispName like '" + filterLiteral + "' ESCAPE '''' ", ref usrfilter, " or ", true);

				// The department OR-list and the search OR-list are each bracketed and joined with
				// AND.
				filterSql = "(" + filterSql + ")";
                filterSql += " and (" + usrfilter + ")";
			}

			//disabled
			if (!withDisabled)
			{
				filterSql = "(" + filterSql + ") and AccState<>" + (int)CESEnum_AccSate.astDenied + " ";
			}

			//order by
			if (string.IsNullOrEmpty(sortName) && sortType == 0)
			{
				sortName = "OrdNum,UserId";
				sortType = 1;
			}

			string sortstring = sortName;
			// "desc" is appended to the end of the list, so in a multi-column sort it applies only
			// to the last column.
			if (sortType == 2)
			{
				sortstring = sortstring + " desc";
			}

			//get data
			int rc = 0;
			string addpropColsFull = "";
			string joinTable = "";
			this.GetAddPropShowInList(ref addpropColsFull, ref joinTable, ref addpropCols, ref addpropPicCols);

			// The property columns and left join are added only when some property is flagged to
			// show.
			if (!string.IsNullOrEmpty(addpropColsFull))
			{
				flds = flds + "," + addpropColsFull;
				fromSql = fromSql + " " + joinTable;
			}

			// GetOnePage runs the query in pages; pageNo and rowCount are passed by ref and
			// st.dbMajorVersion is supplied.
			IESRecordset retRs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo, ref rc, ref rowCount, flds, fromSql, filterSql, sortstring,null,st.dbMajorVersion);
			if (retRs == null)
			{
				this.SetErr(bo.ErrInfo);
			}

			return retRs;
		}

		/// <summary>
		/// 获取附加属性中，显示在列表的属性名。
		/// </summary>
		private void GetAddPropShowInList(ref string select, ref string from, ref string addpropCols, ref string addpropPicCols)
		{
			// select, from and addpropCols are reset here, but addpropPicCols is not, so picture
			// columns are appended to whatever the caller passed in.
			select = "";
			from = "";
			addpropCols = "";

			// When connected to ESSystem, no additional properties are used and all outputs stay
			// empty.
			if (this.st.db.ToLower() == "essystem")
			{
				return;
			}
			// Only data fields whose ES_UserAddPropSetting entry has ShowInList = 1 are read.
			string sql = "select FldName,RealName,BaseType from ES_DataField where FldId in (select FldId from ES_UserAddPropSetting where ShowInList = 1) ";
			IESRecordset rs = this.m_oDba.ExecQuery(sql);
			using (rs)
			{

                // With no such fields, from stays empty, so callers add no join.
                if (rs.eof)
                {
                    return;
                }
                string fldName, realName;
                string allRealFlds = "";

                while (!rs.eof)
                {
                    fldName = rs.get_fieldsText("FldName");
                    realName = rs.get_fieldsText("RealName");
                    int baseType = rs.get_fieldsInt("BaseType");

					// Each field contributes "p.<RealName> as <FldName>" to the select list and
					// its real column to the subquery. Example: RealName X and FldName A give "p.X
					// as A". Its display name goes to addpropCols, and picture-type fields also go
					// to addpropPicCols.
					Pubfunc.f_appItemToList($"p.{realName}" + " as " + fldName, ref select, ",", false);
					Pubfunc.f_appItemToList(realName, ref allRealFlds, ",", false);

					Pubfunc.f_appItemToList(fldName, ref addpropCols, ",", false);
                    if (baseType == (int)CESEnum_DataFieldBaseType.biPicture)
                    {
						Pubfunc.f_appItemToList(fldName, ref addpropPicCols, ",", false);
                    }

                    rs.MoveNext();
                }
               

                // The left join through a subquery aliasing userId as uId keeps users without a
                // property row, whose property columns come back as null.
                from = $"left join (select userId as uId,{allRealFlds} from ES_UserAddProp) p" +
                    $" on ES_v_UserRs.userId = p.uId";
            }

        }

        #endregion

    }


