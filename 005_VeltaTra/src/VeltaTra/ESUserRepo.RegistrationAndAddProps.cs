	/*
	 * Handles the user-registration review cycle and per-user additional properties for a
	 * repository whose MainTable holds user rows and whose sub-tables hold registration records,
	 * their history, roles and role views. Registrations can be listed by state and approved,
	 * which updates the user, the registration record and the roles, then may request a mail
	 * account and send email. They can also be rejected, which copies them into history and
	 * deletes them, rolled back from history into new waiting users, or purged from history. Most
	 * writers follow BeginTrans, then CommitTrans, with EndTrans in finally; the usedJoinTrans
	 * flag lets them run inside a caller's transaction. Additional properties live in fixed
	 * columns APF01 to APF50, and picture-typed columns go through a picture repository that joins
	 * the same transaction. The internal helpers walk the manager–subordinate view and read
	 * contact fields.
	 */
	using System;
	using CLDBCommon;
	using System.Collections.Generic;
	using System.Linq;
	using ESBasic;
	using ICSharpCode.SharpZipLib.Zip;
	using System.Data.Common;
	using System.Data;
	#region using ??
	using System.IO;
	#endregion

	#region class ESUserRepo
	public partial class ESUserRepo: BOSet
	{
		#region Reg??

        /// <summary>
		/// ?????????????
		/// </summary>
		/// <param name="regState"></param>
		/// <param name="deptIds"></param>
		/// <returns></returns>
		public IESRecordset GetRs_reg(CESEnum_UserRegState regState, string deptIds="")
		{
            // The sub-table is used here only to turn the chosen names into a select list against
            // the view's field definitions. The query itself runs as raw SQL through m_oDba.
            BOTable t = SubTable("ES_v_UserRs");
            // The column list depends on the state. waiting adds only UserDesc. Any other state
            // adds Approver,DealTime, and rejected also adds NoPassReason. For example, rejected
            // yields the seven base columns plus Approver,DealTime,NoPassReason.
            string tmp = "UserId,UserName,UserLogin,MobilePhone,Email,DeptName,DeptId";
            if (regState != CESEnum_UserRegState.waiting)
            {
                tmp = tmp + ",Approver,DealTime";
            }
            if (regState == CESEnum_UserRegState.waiting)
            {
                tmp = tmp + ",UserDesc";
            }
            if (regState == CESEnum_UserRegState.rejected)
            {
                tmp = tmp + ",NoPassReason";
            }

            // The positional boolean arguments are passed through unchanged. Keep their order if
            // this call is edited.
            string flds = t.FldNames(EnumFldPrefix.none, true, false, false, false, tmp, true, false, false, true, false, true);

            string sql = "select " + flds;
            sql = sql + " from ES_v_UserRs";

            // The enum is compared by its integer value, so the stored RegState column must hold
            // the same numbering as CESEnum_UserRegState.
            sql = sql + " where RegState=" + ((int)regState).ToString();

            //???????????,?????szDeptIds,????szDeptIds???????

            string szTmp = "";
            // Each department id becomes one Path like clause, and the clauses are joined with "
            // or ". A user matches if any listed id appears as a dot-delimited segment of its
            // Path. For example, deptIds "3,7" gives (Path like '%.3.%' or Path like '%.7.%'). The
            // dots on both sides keep 3 from matching 13 or 31, and single quotes are doubled
            // before being embedded.
            if (!string.IsNullOrEmpty(deptIds))
            {
                string[] ids = deptIds.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    //Path,?.ldkfdlkdlk.flkflf.?,?????.flkflf.??
                    Pubfunc.f_appItemToList("Path like '%." + ids[i].Replace("'", "''") + ".%'", ref szTmp, " or ");
                }
                sql += " and (" + szTmp + ")";
            }

            // OrdNum gives the display order, and UserId breaks ties so rows with equal OrdNum
            // come back in a stable order.
            sql += " order by OrdNum,UserId";

            // ExecQuery returns null on failure. The error is recorded and the null is handed
            // back, so callers must test the result before reading it.
            IESRecordset ret = m_oDba.ExecQuery(sql);
            if (ret == null)
            {
                SetErr(t.ErrInfo);
            }

            return ret;
		}

        /// <summary>
        /// ?????????????
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public bool DelAuditNoPass(string userIds)
        {
            // BeginTrans sets usedJoinTrans when an outer transaction already exists. EndTrans in
            // finally runs on every exit, including the early return false, so a failed delete
            // ends without a commit.
            bool usedJoinTrans = false;
            try
            {
                BeginTrans(ref usedJoinTrans);

                //1??????

                BOTable t = SubTable("ES_UserRegInfoHis");
                // The sub-table object is reused across calls, so old values and filters are
                // cleared first; otherwise the UserId filter would combine with a previous one.
                t.ClearValuesAndFilter();
                // userIds is a comma-separated list. Deleting by this filter removes every history
                // row for those ids in one statement.
                t.SetFilterIn("UserId", userIds, false, ',');
                if (!t.Delete(true))
                {
                    SetErr(t.ErrInfo);
                    return false;
                }

                return CommitTrans(ref usedJoinTrans);
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }


		/// <summary>
        /// ??/??/?????(??rejected)    ????-------
		/// </summary>
		/// <param name="userIds"></param>
		/// <returns></returns>
        private bool RegAuditNoPass(string userIds, string rejectReason = "", int global = 0)
        {
            // Staged values from an earlier call are cleared so the Delete further down acts only
            // on the rows loaded here.
            ClearValues();
            bool usedJoinTrans = false;
            // Login-to-email pairs are kept so notifications can go out after the commit.
            // Dictionary.Add throws on a repeated login, which aborts the rejection before any
            // write is committed.
            Dictionary<string, string> userLogin_Email_Map = new Dictionary<string, string>();
            try
            {
                BeginTrans(ref usedJoinTrans);

                //1???ES_UserRegInfo?ES_UserRegInfoHis,??????

                MainTable.ClearValuesAndFilter();
                // Only listed users still in the waiting state are processed. Ids that were
                // already handled or do not exist are silently ignored.
                MainTable.SetFilterIn("UserId", userIds, false, ',');
                MainTable.SetFilter("RegState", CESEnum_UserRegState.waiting);
                if (MainTable.GetList())
                {
                    // This maps UserId to its MainTable row index, so each registration row can
                    // find its user's name and WeChat fields.
                    Dictionary<int, int> map = new Dictionary<int, int>();
                    for (int i = 0; i < MainTable.RecordNum; i++)
                    {
                        map.Add(MainTable.GetFldValue<int>("UserId", i), i);
                    }
                    // Loads the ES_UserRegInfo rows that belong to the users just listed in
                    // MainTable.
                    GetSubTableByFilter("ES_UserRegInfo", false, false);  //??ES_UserRegInfo???ES_UserRole
                    BOTable tSrc = SubTable("ES_UserRegInfo");
                    BOTable tDes = SubTable("ES_UserRegInfoHis");
                    for (int i = 0; i < tSrc.RecordNum; i++)
                    {
                        // A registration row whose UserId is not among the loaded users would make
                        // this lookup throw KeyNotFoundException.
                        int index = map[tSrc.GetFldValue<int>("UserId", i, false)];
                        // Every field of the registration row is copied as text into the history
                        // row with the same index i. The fields below then overwrite the ones that
                        // change on rejection.
                        foreach (BOFld fld in tSrc.Flds.Values)
                        {
                            tDes.SetFldValue(fld.FldName, tSrc.GetFldText(fld.FldName, i), i, false, null, Enum_FldValueState.normal, true, false, true);
                        }

                        tDes.SetFldValue("RegState", CESEnum_UserRegState.rejected, i, false, null, Enum_FldValueState.normal, true, false, true);
                        // DealTime receives a database date-function expression marked plainText,
                        // so the server's clock is written rather than a client value.
                        tDes.SetFldValue("DealTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), i, false, null, Enum_FldValueState.plainText, true, false, true);
                        tDes.SetFldValue("Approver", st.loginInfo.userName, i, false, null, Enum_FldValueState.normal, true, false, true);
                        tDes.SetFldValue("NoPassReason", rejectReason, i, false, null, Enum_FldValueState.normal, true, false, true);

                        //??MainTable????,????????,ES_UserRegInfo??????,???????????????????ES_v_UserRs??
                        tDes.SetFldValue("FirstName", MainTable.GetFldText("FirstName", index), i, false, null, Enum_FldValueState.normal, true, false, true);
                        tDes.SetFldValue("LastName", MainTable.GetFldText("LastName", index), i, false, null, Enum_FldValueState.normal, true, false, true);
                        tDes.SetFldValue("WxAccount", MainTable.GetFldText("WxAccount", index), i, false, null, Enum_FldValueState.normal, true, false, true);

                        userLogin_Email_Map.Add(tSrc.GetFldText("UserLogin", i), tSrc.GetFldText("Email", i));
                    }

                    // The history rows are inserted before the originals are deleted, inside the
                    // same transaction, so a rollback leaves the registrations in place.
                    tDes.Add2DB(-1, "", true, -1, false, true);// ??????,??ES_UserRegInfo??ES_UserRegInfoHis
                }

                //2????????
                if (global == 1)
                {
                    // global == 1 removes the global user accounts instead. Non-numeric ids are
                    // skipped, and the first failing DeleteGlobalUser returns false without a
                    // commit.
                    int userId = 0;
                    foreach (string s in userIds.Split(','))
                    {
                        if (!int.TryParse(s, out userId))continue;
                        if (!DeleteGlobalUser(userId))
                        {
                            return false;
                        }
                    }

                    // The system log gets the acting user and the names that GetUserNames resolves
                    // for the ids.
                    DBHelper.LogSysAction(m_oDba, m_oConnState, GetErrMsg(21225), GetErrMsg(21226, st.loginInfo.userName, GetUserNames(userIds)));
                }
                else
                {
                    // Deletes the user rows loaded into this repository above; the log line lists
                    // the rejected logins taken from the map.
                    Delete(false, true, true);

                    DBHelper.LogAction(new ESLogItem(GetErrMsg(21225), GetErrMsg(21226, st.loginInfo.userName, string.Join(",", userLogin_Email_Map.Keys), GetErrMsg(21230)), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), m_oDba, m_oConnState);
                }

                // Email is sent only after a successful commit, so a mail failure can never roll
                // back the rejection.
                bool ret = CommitTrans(ref usedJoinTrans);
                if (ret)
                {
                    try
                    {
                        // Notification depends on the RegEmailNotify option. Send failures are
                        // recorded through SetErr but do not change ret, and any exception is
                        // swallowed by the empty catch.
                        ESSysSettingRepo setRepo = new ESSysSettingRepo();
                        setRepo.Connect(st);
                        if (setRepo.GetOption().RegEmailNotify)
                        {
                            foreach (string key in userLogin_Email_Map.Keys)
                            {
                                if (!string.IsNullOrEmpty(userLogin_Email_Map[key]))
                                {
                                    //????
                                    string title = GetErrMsg(21227, key);
                                    // The body is built from the rejection reason. The same text
                                    // goes to every rejected user.
                                    string body = GetErrMsg(21228, rejectReason);

                                    ESMailQ hqMailQ = new ESMailQ();
                                    hqMailQ.Connect(m_oConnState, "ESSystem");
                                    if (!hqMailQ.SendOneEmail(userLogin_Email_Map[key], title, body))
                                    {
                                        SetErr(hqMailQ.ErrInfo);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                return ret;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }
        #region ??

        /// <summary>
        ///  ?????
        /// </summary>
        /// <param name="passed"></param>
        /// <param name="roleIds">???,??????????ES_UserRole?</param>
        /// <returns></returns>
        public bool RegAudit(string userIds, bool passed, int deptId = 0, string roleIds = "", string rejectReason = "", int global = 0)
        {
            // Rejection is handled entirely by RegAuditNoPass, so the rest of this method runs
            // only when passed is true.
            if (!passed) return RegAuditNoPass(userIds, rejectReason, global);

            //1?MainTable??ES_User ?SubTable("ES_UserRegInfo") ES_UserRegInfo ?SubTable("ES_UserRole") ES_UserRole 
            //??ES_UserRegInfoHis???

            ClearValues();

            int userId = 0;
            BOTable t;

            // If roleIds is empty, Split yields one empty element. The role loop below runs only
            // when roleIds is non-empty, so that element is never parsed.
            string[] roles = roleIds.Split(',');
            // Role rows are laid out flat, at row i*rolesLen+j. For example, with two users and
            // roles "4,9", user 0 fills rows 0 and 1 and user 1 fills rows 2 and 3.
            int rolesLen = roles.Length;            //??????

            string[] users = userIds.Split(',');

            bool usedJoinTrans = false;
            string roleNames = "";
            // Role names are resolved once, joined with commas and written identically into every
            // approved user's RoleNames field.
            if (!string.IsNullOrEmpty(roleIds))
            {
                ESRoleRepo roleRepo=new ESRoleRepo();
                roleRepo.Connect(m_oConnState);
                foreach (ESRole role in roleRepo.GetList(roleIds))
                {
                    Pubfunc.f_appItemToList(role.Name, ref roleNames, ",");
                }
            }

            // int.Parse throws on a non-numeric id. This loop runs before BeginTrans, so such
            // input stops the method before anything is written.
            for (int i = 0; i < users.Length; i++)
            {
                userId=int.Parse(users[i]);
                MainTable.SetFldValue("UserId", userId, userId, i);     //??????
                // Since passed is true here, RegState becomes passed and AccState becomes normal
                // for every listed user.
                MainTable.SetFldValue("RegState", passed ? CESEnum_UserRegState.passed : CESEnum_UserRegState.rejected, i, false, null, Enum_FldValueState.normal, true, false, true);    //??????passed?rejected
                MainTable.SetFldValue("AccState", passed ? (int)CESEnum_UserAccState.normal : (int)CESEnum_UserAccState.disabled, i, false, null, Enum_FldValueState.normal, true, false, true);    //??????passed?rejected
                // DeptId is overwritten for all listed users, including with the default 0 when no
                // department is given.
                MainTable.SetFldValue("DeptId", deptId, i, false, null, Enum_FldValueState.normal, true, false, true);
                MainTable.SetFldValue("RoleNames", roleNames, i, false, null, Enum_FldValueState.normal, true, false, true);

                t = SubTable("ES_UserRegInfo");
                t.SetFldValue("UserId", userId, userId, i);          //??????     
                t.SetFldValue("RegState", passed ? CESEnum_UserRegState.passed : CESEnum_UserRegState.rejected, i, false, null, Enum_FldValueState.normal, true, false, true);    //??????passed?rejected
                // As in rejection, the approval time is the server's, written as a database
                // function expression.
                t.SetFldValue("DealTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), i, false, null, Enum_FldValueState.plainText, true, false, true);
                t.SetFldValue("Approver", st.loginInfo.userName, i, false, null, Enum_FldValueState.normal, true, false, true);
                t.SetFldValue("NoPassReason", passed ? "" : rejectReason, i, false, null, Enum_FldValueState.normal, true, false, true);     //??????????;??????????????

                // Role rows are staged whenever global is not 1, but they are written only when
                // global is 0. With global 2, for example, roles are staged, not saved, and the
                // system log is used.
                if (global != 1)
                {
                    //???????ES_UserRole
                    if (passed && roleIds != "")
                    {
                        t = SubTable("ES_UserRole");

                        for (int j = 0; j < roles.Length; j++)
                        {
                            t.SetFldValue("UserId", userId, i * rolesLen + j, false, null, Enum_FldValueState.normal, true, false, true);    //????UserId
                            t.SetFldValue("RoleId", int.Parse(roles[j]), i * rolesLen + j, false, null, Enum_FldValueState.normal, true, false, true);
                            // New role assignments are scoped to the user's main department.
                            t.SetFldValue("DeptScope", (int)CESEnum_DataScope.inMainDept, i * rolesLen + j, false, null, Enum_FldValueState.normal, true, false, true);    ////?????
                        }
                    }
                }
            }

            try
            {
                // All values are staged before the transaction opens, so the transaction spans
                // only the database writes.
                BeginTrans(ref usedJoinTrans);

                // Only these four columns are updated. Other user fields stay as they are in the
                // database.
                if (!MainTable.Update2DB(-1, "", "RegState,AccState,DeptId,RoleNames"))      //??RegState?AccState
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                // Only the decision fields of the registration record are written; the applicant's
                // submitted data is left untouched.
                if (!UpdateSubTable("ES_UserRegInfo", false, "", null, "RegState,DealTime,NoPassReason,Approver", ""))   //ES_UserRegInfo??????MainTable???? ?
                {
                    return false;
                }
                if (global == 0)
                {
                    if (!UpdateSubTable("ES_UserRole", false, "", null))     //??:ES_UserRole????UserId????false
                    {
                        return false;
                    }
                }

                if (global == 0)
                {
                    DBHelper.LogAction(new ESLogItem(GetErrMsg(21225), GetErrMsg(21226, st.loginInfo.userName, GetUserNames(userIds), GetErrMsg(21229)), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""), m_oDba, m_oConnState);

                }
                else
                {
                    DBHelper.LogSysAction(m_oDba, m_oConnState, GetErrMsg(21225), GetErrMsg(21226, st.loginInfo.userName, GetUserNames(userIds), GetErrMsg(21229)));
                }

                // Mail accounts are requested only after the approval commits. Each account is
                // then saved in its own short transaction.
                bool ret = CommitTrans(ref usedJoinTrans);
                if (ret)
                {
                    //???????
                    for (int i = 0; i < users.Length; i++)
                    {
                        //???????,???????????
                        ClearValues();
                        userId = int.Parse(users[i]);
                        MainTable.SetFldValue("UserId", userId, userId, 0);
                        //?????NFS?
                        if (NeedRequestMailAccount())
                        {
                            string account = "";
                            string pwd = "";
                            // If any request fails, the method returns false. The approval is
                            // already committed, and accounts saved for earlier users in the list
                            // stay saved.
                            if (RequestMailAccount(userId, ref account, ref pwd))
                            {
                                MainTable.SetFldValue("MailAccount", account, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                MainTable.SetFldValue("MailAccountPwd", pwd, 0, false, null, Enum_FldValueState.normal, true, false, true);

                                BeginTrans(ref usedJoinTrans);
                                MainTable.Update2DB(-1, "", "MailAccount,MailAccountPwd");
                                CommitTrans(ref usedJoinTrans);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                    //??
                    try
                    {
                        #region ??

                        // Registration rows are reloaded by id to collect login and email for the
                        // notification. A repeated login throws here, and the catch below skips
                        // all mail.
                        Dictionary<string, string> userLogin_Email_Map = new Dictionary<string, string>();
                        t = SubTable("ES_UserRegInfo");
                        t.ClearValuesAndFilter();
                        t.SetFilterIn("UserId", userIds, false, ',');
                        if (t.GetList())
                        {
                            for (int i = 0; i < t.RecordNum; i++)
                            {
                                userLogin_Email_Map.Add(t.GetFldText("UserLogin", i), t.GetFldText("Email", i));
                            }
                        }

                        ESSysSettingRepo setRepo = new ESSysSettingRepo();
                        setRepo.Connect(st);
                        if (setRepo.GetOption().RegEmailNotify)
                        {

                            foreach (string key in userLogin_Email_Map.Keys)
                            {
                                if (!string.IsNullOrEmpty(userLogin_Email_Map[key]))
                                {
                                    //????
                                    string title = GetErrMsg(21231, key);
                                    // The approval mail reuses the title text as its body.
                                    string body = title;


                                    ESMailQ hqMailQ = new ESMailQ();
                                    hqMailQ.Connect(m_oConnState, "ESSystem");
                                    if (!hqMailQ.SendOneEmail(userLogin_Email_Map[key], title, body))
                                    {
                                        SetErr(hqMailQ.ErrInfo);
                                    }
                                }
                            }
                        }

                        #endregion
                    }
                    catch
                    {
                        //???????????
                    }
                }

                // ret reflects only the approval commit. Mail-sending errors are recorded through
                // SetErr but do not make this false.
                return ret;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }

        /// <summary>
        /// Only ids that parse as integers are kept, and each is rebuilt with ToString, so the IN
        /// list that reaches the SQL contains nothing but digits and commas.
        /// </summary>
        private  string GetUserNames(string userIds)
        {
            IESRecordset rs = null;
            try
            {
                List<string> ids = new List<string>();
                foreach (string s in userIds.Split(','))
                {
                    int id;
                    if (int.TryParse(s, out id))
                    {
                        ids.Add(id.ToString());
                    }
                }
                string sql = "select UserName from ES_User where userId in (" + string.Join(",", ids) + ")";
                ESApplicationRepo appRepo = new ESApplicationRepo();
                List<string> names = new List<string>();
                // Rows are read until eof, and the names are joined with ", ". The recordset is
                // closed in finally whether or not the read throws.
                rs = m_oDba.ExecQuery(sql);
                while (!rs.eof)
                {
                    names.Add(rs.get_fieldsText("UserName"));
                    rs.MoveNext();
                }
                return string.Join(", ", names);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                }
            }
        }

        /// <summary>
        /// An empty id list counts as success and touches nothing.
        /// </summary>
        public bool RollbackRegUser(string userIds, int global = 0)
        {
            if (string.IsNullOrEmpty(userIds)) return true;

            bool usedJoinTrans = false;
           
            ESHomeRepo homeRepo = new ESHomeRepo();
            homeRepo.Connect(st);
            // The home settings supply the SynLogin and ExitOnNewLogin defaults given to every
            // restored user.
            ESHome home = homeRepo.GetOne(true, false);

            //userIds?ES_UserRegInfoHis???
            List<ESUser> users = new List<ESUser>();
            // The UserId filter is set before loading. The Delete near the end relies on this same
            // filter to remove exactly the restored history rows.
            BOTable t = SubTable("ES_UserRegInfoHis");
            t.SetFilterIn("UserId", userIds, false, ',');
            GetSubTableByFilter("ES_UserRegInfoHis", false, false);

            for (int i = 0; i < t.RecordNum; i++)
            {
                // Each history row is rebuilt as a new auto-registered user in the waiting state,
                // with a disabled account and no department. The stored password, its type and the
                // P2 value are carried over unchanged.
                ESUser user = new ESUser()
                {
                    Email = t.GetFldText("Email", i),
                    FirstName = t.GetFldText("FirstName", i),
                    LastName = t.GetFldText("LastName", i),
                    Name = t.GetFldText("UserName", i),
                    Login = t.GetFldText("UserLogin", i),
                    PwdInDB = t.GetFldText("UserPwd", i),
                    PwdType = (CESEnum_PwdType)t.GetFldValue<int>("PwdType", i),
                    PwdMd5SM4 = t.GetFldText("P2", i),
                    MobilePhone = t.GetFldText("MobilePhone", i),
                    DeptName = t.GetFldText("DeptName", i),
                    DeptId = 0,
                    UType = CESEnum_UserType.autoReg,
                    WxAccount = t.GetFldText("WxAccount", i),
                    UserDesc = t.GetFldText("UserDesc", i),
                    RegState = CESEnum_UserRegState.waiting,
                    AccState = (int)CESEnum_UserAccState.disabled,
                    SynLogin = home.UiOption.SynLogin,
                    ExitOnNewLogin = home.UiOption.ExitOnNewLogin
                };
                users.Add(user);
            }

            // Uniqueness is checked for all users before the transaction starts. The first
            // conflict stops the rollback with a custom error, and nothing is written.
            foreach (ESUser user in users)
            {
                string errInfo = "";
                if (!CheckUnique(user, ref errInfo))
                {
                    SetErr(errInfo, CESEnum_ErrType.Customed);
                    return false;
                }
            }

            try
            {
                BeginTrans(ref usedJoinTrans);

                ESAddPropSettingRepo addPropRepo = new ESAddPropSettingRepo();
                addPropRepo.Connect(st);
                ESUser saveUser;
                //??Save????,???AccState??2,????ES_User??RegState=waiting?AccState=2?API????????????????
                if (global == 1)
                {
                    // In global mode each user is saved as a global account. The first failure
                    // returns false, and EndTrans closes the transaction without a commit.
                    foreach (ESUser user in users)
                    {
                        saveUser = user;
                        if (!SaveGlobalUser(ref saveUser, null, true, true))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    int count = 0;
                    // The additional-property settings are loaded once and passed to every Save in
                    // the loop.
                    ESAddPropSettings settings = addPropRepo.GetAll(ref count, true); ;
                    foreach (ESUser user in users)
                    {
                        saveUser = user;
                        if (!Save(ref saveUser, false, true, false, null, settings, false))
                        {
                            return false;
                        }
                    }
                }

                // Removing the history rows inside the same transaction means a user is never both
                // restored and still in history after a commit.
                t.Delete(true);

                return CommitTrans(ref usedJoinTrans);
            }
            catch (Exception ex)
            {
                // Exceptions are recorded through SetErr and turned into false; finally still ends
                // the transaction.
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }

		/// <summary>
		/// ?????????????
		/// </summary>
		/// <param name="rootDeptIds"></param>
		/// <returns></returns>
        public IESRecordset GetUserLists(int sameRolesUid = 0, string rootDeptIds = "", string exceptUserIds = "", bool needRoleNames = true, bool excludeWxUser = false)
        {
            // Filters from any earlier query are reset so that only the conditions added below
            // apply.
            ClearValuesAndFilter();

            if (excludeWxUser)
            {
                MainTable.SetFilter("UserLogin", "WxUser", "<>");
            }
            // Disabled accounts are always excluded, whichever options are given.
            MainTable.SetFilter("AccState", (int)CESEnum_UserAccState.disabled, "<>");  //???????????

            // 1.??????????????? _promoToRootApprover()?_validateUser()
            if (sameRolesUid > 0)
            {
                // The user's non-built-in role ids are read from the role view. They then become a
                // RoleId in-filter on that same sub-table, for example RoleId in (4,9). If the
                // user has no such roles, no role filter is set.
                BOTable r = SubTable("ES_v_UserRole");
                r.SetFilter("UserId", sameRolesUid);
                r.SetFilter("RoleBuiltIn", (int)CESEnum_RoleBuiltIn.noneBuiltIn);

                r.GetList(true, "RoleId");
                r.ClearFilter();
                if (r.RecordNum > 0)
                {
                    // The filter is opened with the first value, and each later value is appended.
                    // The same pattern is used for Path and UserId below.
                    r.SetFilter("RoleId", r.GetFldValue<int>("RoleId", 0), "in");
                    for (int i = 1; i < r.RecordNum; i++)
                    {
                        r.AddValue2Filter("RoleId", r.GetFldValue<int>("RoleId", i));
                    }
                }
            }


            //2.?????????????,???????????????
            if (rootDeptIds != "")
            {
                string[] ids = rootDeptIds.Split(',');
                // Each root department id is wrapped in dots, matching the dot-delimited Path
                // format used by GetRs_reg, and added as an alternative like value.
                MainTable.SetFilter("Path", "." + ids[0] + ".", "like");
                for (int i = 1; i < ids.Length; i++)
                {
                    MainTable.AddValue2Filter("Path", "." + ids[i] + ".");
                }
            }

            //3.?????????ID
            if (exceptUserIds != "")
            {
                string[] ids = exceptUserIds.Split(',');
                // int.Parse throws on a non-numeric id, so exceptUserIds must contain only
                // comma-separated integers.
                MainTable.SetFilter("UserId", int.Parse(ids[0]), "not in");
                for (int i = 1; i < ids.Length; i++)
                {
                    MainTable.AddValue2Filter("UserId", int.Parse(ids[i]));
                }
            }

            // RoleNames is added to this name list only when needRoleNames is true. The list goes
            // to GetMainRs with the ordering "OrdNum,UserId".
            string ignoreFldName = "UserName,UserLogin,DeptName,UserId,DeptId,Path,OrdNum";
            if (needRoleNames)
            {
                ignoreFldName += ",RoleNames";
            }

            return GetMainRs(sameRolesUid == 0, false, "OrdNum,UserId", ignoreFldName, false, true, true);
        }

        #endregion

        /// <summary>
        /// With no name map, RoleNames is left unchanged. Otherwise roles whose id is missing from
        /// the map are dropped. For example, roles 2 and 5 with the map {2:"Admin"} give "Admin".
        /// </summary>
        private void updRoleNames(ESUser x, int index = 0, Dictionary<int, string> roleNames = null)
        {
            if (roleNames == null)
                return;
            IEnumerable<string> tmpRoleNames = x.Roles.Where(t => roleNames.ContainsKey(t.RoleId)).Select<ESUserRole, string>(t => roleNames[t.RoleId]);
            x.RoleNames = string.Join(",", tmpRoleNames);
        }

        /// <summary>
        ///  ??????Id,????
        /// </summary>
        /// <param name="us"></param>
        /// <returns></returns>
        public bool ImportUsers(ESUsers us)
        {
            // Users with Id 0 are treated as new and the others as edits. Both collections are
            // keyed by user name.
            ESUsers add = new ESUsers();
            ESUsers edit = new ESUsers();   //??
            foreach (ESUser u in us)
            {
                if (u.Id == 0)
                {
                    add.Add(u.Name, u);
                }
                else
                {
                    edit.Add(u.Name, u, u.Id);
                }
            }


            int id = 0;
            // GetSysId reserves add.Count consecutive ids and returns the first one, which also
            // seeds OrdNum and the property row key. For example, a first id of 1000 with three
            // new users gives 1000, 1001 and 1002. The reservation happens outside the
            // transaction.
            id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId, add.Count);   //?????ID???
            for (int i = 0; i < add.Count; i++)
            {
                add.Item(i).Id = id + i;
                add.Item(i).OrdNum = id + i;
                add.Item(i).AddProp.UserId = id + i;
            }

            bool usedJoinTrans = false;

            try
            {
                ESRoleRepo roleRepo = new ESRoleRepo();
                roleRepo.Connect(m_oConnState);
                // Role names are read before the transaction opens and are shared by the add and
                // edit passes.
                Dictionary<int, string> roleNames = roleRepo.GetRoleNames();

                BeginTrans(ref usedJoinTrans);
                ClearValuesAndFilter();
                for (int i = 0; i < add.Count; i++)
                {
                    updRoleNames(add.Item(i), i, roleNames);
                    // New users are staged at rows 0..n-1. Add then inserts them together with
                    // their ES_UserRole and ES_UserRole_Dept rows.
                    _SetBO(add.Item(i), false, false, i);
                }
                string subTableNames = "ES_UserRole,ES_UserRole_Dept";
                if (add.Count > 0)
                {
                    if (!Add(false, subTableNames))
                    {
                        return false;
                    }
                    //????
                    if (!SaveAddProp(add, true))
                    {
                        return false;
                    }

                    if (!SaveSignatures(add))
                    {
                        return false;
                    }
                }


                // Cleared so the already-inserted new users are not staged again in the update
                // pass.
                ClearValues();
                for (int i = 0; i < edit.Count; i++)
                {
                    updRoleNames(edit.Item(i), i, roleNames);
                    _SetBO(edit.Item(i), false, false, i, false, false);
                }
                if (edit.Count > 0)
                {
                    if (!Update(false, "", false))
                    {
                        return false;
                    }
                    //????
                    if (!SaveAddProp(edit, false))
                    {
                        return false;
                    }

                    if (!SaveSignatures(edit))
                    {
                        return false;
                    }
                }


                // For a consolidated account, each added or edited user is also synchronised. This
                // happens inside the same transaction, before the commit.
                if (IsConsolidatedAccount())    //???????,??ES_v_Useradmin????
                {
                    foreach (ESUser u in add)
                    {
                        SynchronousUserWhenAddUpdate(u, true);
                    }
                    foreach (ESUser u in edit)
                    {
                        SynchronousUserWhenAddUpdate(u, false);
                    }
                }


                return CommitTrans(ref usedJoinTrans);
            }
            catch (Exception ex)
            {
                // Any exception becomes false with a custom message, and finally ends the
                // transaction without a commit.
                SetErr("Error in ESUser.ImportUsers: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }

        /// <summary>
        /// ???????
        /// </summary>
        /// <param name="us"></param>
        /// <returns></returns>
        public bool UpdateOrderNum(ESUsers us)
        {
            bool usedJoinTrans = false;
            try
            {
                BeginTrans(ref usedJoinTrans);

                ClearValues();
                ESUser u;
                for (int i = 0; i < us.Count; i++)
                {
                    u = us.Item(i);
                    // Each row is keyed by the user's id, so the OrdNum values land on the right
                    // users whatever order us has.
                    MainTable.SetFldValue("UserId", u.Id, u.Id, i);
                    MainTable.SetFldValue("OrdNum", u.OrdNum, i, false, null, Enum_FldValueState.normal, true, false, true);
                }
                // Only OrdNum is written.
                if (!MainTable.Update2DB(-1, "", "OrdNum"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                bool ret = CommitTrans(ref usedJoinTrans);
                if (!ret)
                {
                    // A failed commit is reported with the table's error text.
                    SetErr(MainTable.ErrInfo);
                }
                return ret;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESUser.UpdateOrderNum: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }

        #region ??? ,??ExtTool  ???
        /// <summary>
        /// Builds an in-memory table for ES_UserAddProp with UserId, APF01 to APF50 and UpdTime.
        /// PadLeft gives two-digit names such as APF07.
        /// </summary>
        internal BOTable GetAddPropTable(ESAddPropSettings settings, ref string useFlds)
        {
            BOTable t = new BOTable();
            t.Connect(m_oConnState);
            t.SetTableName("ES_UserAddProp");
            t.AddField("UserId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            int i = 0;
            string fldName = "";
            ESAddPropSetting sett = null;

            // A column with no setting gets a default string type of length 50 and is not added to
            // useFlds. A configured column takes its type, decimals and length from the setting
            // and is appended to useFlds. For example, with only APF03 configured and an empty
            // useFlds, the result is "APF03,UpdTime".
            for (i = 1; i <= 50; i++)
            {
                fldName = "APF" + i.ToString().PadLeft(2, '0');
                sett = settings.FindByRealName(fldName);
                if (sett == null)
                {
                    t.AddField(fldName, DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeString, 0, 0), "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                }
                else
                {
                    t.AddField(fldName, DBHelper.BaseType2DataType(sett.BaseType, 0, sett.D), "", "", sett.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                    Pubfunc.f_appItemToList(fldName, ref useFlds);
                }
            }

            t.AddField("UpdTime", DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeDate, 0, 0), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            // UpdTime is always appended, so it is written on every insert and update that uses
            // useFlds.
            Pubfunc.f_appItemToList("UpdTime", ref useFlds);
            return t;
        }

        /// <summary>
        /// Reads the single row for userId and copies all 50 APF values, configured or not, into a
        /// fresh property object, reading from row 0.
        /// </summary>
        public CESType_UserAddProp GetAddProp(int userId, ESAddPropSettings settings)
        {
            string useFlds = "";
            BOTable t = GetAddPropTable(settings, ref useFlds);

            t.SetFilter("UserId", userId);
            t.GetOne();

            int r = 0;
            string fldName = "";
            CESType_UserAddProp x = new CESType_UserAddProp();
            x.UserId = t.GetFldValue<int>("UserId", r);

            for (int i = 1; i <= 50; i++)
            {
                fldName = "APF" + i.ToString().PadLeft(2, '0');
                x.List.Add(fldName, t.GetFldValue<Object>(fldName, r));
            }
            return x;
        }

        /// <summary>
        /// Loads every row of the property table without a filter and attaches values only to users
        /// present in the collection. Users without a row keep their existing AddProp.
        /// </summary>
        private void GetAddProp(ref ESUsers users)
        {
            ESAddPropSettingRepo addPropRepo = new ESAddPropSettingRepo();
            addPropRepo.Connect(st);
            int count = 0;
            ESAddPropSettings settings = addPropRepo.GetAll(ref count, true);


            string useFlds = "";
            BOTable t = GetAddPropTable(settings, ref useFlds);
            if (!t.GetList())
            {
                // A failed read throws through ThrowError rather than returning a flag.
                ThrowError(t.ErrInfo);
            }

            ESUser x;
            int userId = 0;

            string fldName = "";
            for (int i = 0; i < t.RecordNum; i++)
            {
                userId = t.GetFldValue<int>("UserId", i);
                if (users.ContainsId(userId))
                {
                    x = users.ItemById(userId);
                    x.AddProp = new CESType_UserAddProp();
                    for (int j = 1; j <= 50; j++)
                    {
                        fldName = "APF" + j.ToString().PadLeft(2, '0');
                        x.AddProp.List.Add(fldName, t.GetFldValue<Object>(fldName, i));
                    }
                }
            }
        }
        /// <summary>
        ///  ????/??-??? ??:ES_CasePic
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        private bool SaveAddProp_Pic(List<CESType_PicOrLinkInfo> infos)
        {
            // The picture repository joins this repository's connection through JoinTrans, so
            // saved pictures commit or roll back together with the property row.
            ESCasePic picRepo = new ESCasePic();
            picRepo.Connect(m_oConnState);
            picRepo.JoinTrans(m_oDba);
            picRepo.GetNFSInfo();
            return picRepo.SaveAddPropPics(infos);
        }

        private bool SetAddProp(CESType_UserAddProp x, int userId, ESAddPropSettings settings, bool isNew, IDBAccessor dba = null)
        {
            bool usedJoinTrans = false;
            try
            {
                // When a dba is given, this method joins that accessor's transaction, so the
                // property row shares the fate of the user write that called it.
                if (dba != null)
                {
                    //??????'??????,???ES_User,??????????????
                    JoinTrans(dba);
                }
                BeginTrans(ref usedJoinTrans);

                int r = 0;
                string fldName = "";

                string useFlds = "UserId";

                BOTable t = GetAddPropTable(settings, ref useFlds);
                // For an update, the existing row is looked up first. If none exists, the call
                // switches to an insert, and the table is cleared so the row is rebuilt only from
                // x.
                if (!isNew)
                {
                    t.SetFilter("UserId", userId);
                    if (!t.GetOne())
                    {
                        ThrowError(t.ErrInfo);
                    }
                    isNew = t.RecordNum == 0;      //???????????
                    t.ClearValuesAndFilter();
                }
                t.SetFldValue("UserId", userId, userId, r);

                object val = null;
                ESAddPropSetting sett = null;
                List<CESType_PicOrLinkInfo> picFiles = new List<CESType_PicOrLinkInfo>();
                CESType_PicOrLinkInfo info;
                string sourcePath = "";
                string purNameWithEx = "";
                string fileDir = "";
                bool picExist = true;
                for (int i = 1; i <= 50; i++)
                {
                    fldName = "APF" + i.ToString().PadLeft(2, '0');
                    picExist = true;
                    val = x.List[fldName];

                    sett = settings.FindByRealName(fldName);
                    // Picture columns are handled in three cases. A null value records a picture
                    // entry with an empty number. A path to a missing file leaves the value as
                    // given and records no picture. An existing file gets a new picture number,
                    // its file name and an extension defaulting to ".png", and the stored value
                    // becomes that number.
                    if (sett != null && sett.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        info = new CESType_PicOrLinkInfo();

                        if (val == null)
                        {
                            //????????''
                            info.no = "";

                        }
                        else if (!File.Exists(val.ToString()))
                        {
                            //?????????????
                            picExist = false;
                        }
                        else
                        {
                            info.no = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo, 1);  //val??Src
                            sourcePath = val.ToString();
                            purNameWithEx = Pubfunc.GetPureFileName(sourcePath, ref fileDir);
                            info.fileName = purNameWithEx; ;//??CasePic?FileName,????.jpg
                            info.sourcePath = sourcePath;
                            info.fileType = Pubfunc.GetFileExtend(purNameWithEx, true, ".png");
                        }


                        if (picExist)
                        {
                            // The picture is keyed by the user id and the column name. For
                            // example, user 12 and APF05 give rcId "12_APF05".
                            info.rcId = userId.ToString() + "_" + fldName;
                            info.rtfId = sett.Id;
                            info.sh = 0;
                            info.r = 0;
                            info.c = 0;
                            info.useFor = CESEnum_CasePicUseFor.addProp;  //??????
                            picFiles.Add(info);

                            val = info.no;     //???CasePic?NO
                        }
                    }
                    t.SetFldValue(fldName, val, r, false, null, Enum_FldValueState.normal, true, false, true);
                }
                // The pictures are saved before the property row is written.
                if (!SaveAddProp_Pic(picFiles))
                {
                    return false;
                }

                // An insert writes the useFlds columns. An update is keyed on UserId and writes
                // the same columns, so unconfigured APF columns are not touched.
                if (isNew)
                {
                    if (!t.Add2DB(-1, useFlds, true))
                    {
                        SetErr(t.ErrInfo);
                        return false;
                    }
                }
                else
                {
                    if (!t.Update2DB(-1, "UserId", useFlds))
                    {
                        SetErr(t.ErrInfo);
                        return false;
                    }
                }

                return CommitTrans(ref usedJoinTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.SetAddProp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }

        private bool SaveAddProp(ESUsers users, bool isNew)
        {
            // An empty collection returns true before any settings are loaded or a transaction is
            // opened.
            if (users.Count == 0)
            {
                return true;
            }
            bool usedJoinTrans = false;
            try
            {
                int count = 0;
                ESAddPropSettingRepo addPropRepo = new ESAddPropSettingRepo();
                addPropRepo.Connect(m_oDba);
                // The settings are read once through the shared accessor and reused for every user
                // in the loop.
                ESAddPropSettings settings = addPropRepo.GetAll(ref count, true);   //?????
                
                BeginTrans(ref usedJoinTrans);

                foreach (ESUser u in users)
                {
                    // u.Id_0 == 0 marks a user not yet in the database as new.
                    if (!SetAddProp(u.AddProp, u.Id, settings, u.Id_0 == 0))
                    {
                        return false;
                    }
                }

                return CommitTrans(ref usedJoinTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.SaveAddProp: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(usedJoinTrans);
            }
        }
        #endregion
        #endregion

        #region internal
        /// <summary>
        /// Collects every transitive subordinate into subIds. Ids already in subIds are removed
        /// from each level, and the walk recurses only on the new ones, so it stops when a level
        /// adds nothing, which also ends cycles. For example, starting from "1" where 1 manages 2
        /// and 2 manages 3, subIds becomes "2", then "2,3", and then stops.
        /// </summary>
        internal void GetAllSubIds_(string userIds, ref string subIds)
        {
            string directSubIds = GetDirectSubIds_(userIds);
            Pubfunc.f_setMinus(ref directSubIds, subIds);
            if (!string.IsNullOrEmpty(directSubIds))
            {
                Pubfunc.f_mergeSet(directSubIds, ref subIds);
                GetAllSubIds_(directSubIds, ref subIds);
            }
        }

        /// <summary>
        /// ???,userIds??????????,????userIds
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        internal string GetDirectSubIds_(string userIds)
        {
            // Reads the UserId of rows whose MgrId is in userIds and links them with commas. The
            // input ids are then removed so a manager never appears among its own direct
            // subordinates.
            BOTable t = SubTable("ES_v_UserMgr");
            t.ClearValuesAndFilter();
            t.SetFilterIn("MgrId", userIds, false, ',');
            if (!t.GetList(false, "UserId"))
            {
                ThrowError(t.ErrInfo);
            }
            string directSubIds = t.LinkFldValue("UserId", "", ",");
            Pubfunc.f_setMinus(ref directSubIds, userIds);

            return directSubIds;
        }

        /// <summary>
        /// Reverse of GetDirectSubIds_: returns the MgrId values of the listed users, joined with
        /// commas, without removing the input ids.
        /// </summary>
        internal string GetSuperIds_(string userIds)
        {
            BOTable t = SubTable("ES_v_UserMgr");
            
            t.ClearValuesAndFilter();
            t.SetFilterIn("UserId", userIds, false, ',');
            if (!t.GetList(false, "MgrId"))
            {
                ThrowError(t.ErrInfo);
            }
            return  t.LinkFldValue("MgrId", "", ",");
        }

        internal ESUsers GetContactInfo_(string userIds)
        {
            ESUsers ret = new ESUsers();
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("UserId", userIds, false, ',');
            // Only these five columns are loaded. Each user is built from them and added keyed by
            // name.
            if (!MainTable.GetList(false, "UserId,UserName,Email,MobilePhone,UserLogin"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            ESUser u = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                u = _GetBO(i, false, false, false, false);
                ret.Add(u.Name, u);
            }
            return ret;

        }
        #endregion
    }
	#endregion	
