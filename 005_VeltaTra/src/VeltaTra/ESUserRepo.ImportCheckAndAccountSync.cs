/*
 * Extends the user repository with account tasks that share its table filters, database connection
 * and transaction: gathering fingerprint templates for a match scope, loading light user lists,
 * queuing an SMS verification code, staging imported rows in a work table to flag department,
 * role, duplicate and existing-user problems, warning before deletion, and copying accounts
 * between the application databases. Query methods here first clear values and filters, then set
 * filters, then fetch, so calls on one instance must not interleave. The four synchronisation
 * methods begin a transaction, commit on success and call EndTrans in finally. The add/update and
 * delete variants act only when the consolidated-account setting read from ESSystem is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;

    public partial class ESUserRepo:BOSet
    {
        #region fp

        /// <summary>
        /// Sets filters for the chosen scope, reads the chosen return field plus both template
        /// columns, and adds one id and one template per non-empty template, so a user with both
        /// templates appears twice and the two lists stay position-aligned. The lists are extended
        /// through f_appItemToList and never cleared here. Returns false only when _GetMainTable
        /// fails. Example: A has both templates and B only fpTemplate2, so userIds gains A,A,B and
        /// userTmps gains A1,A2,B2.
        /// </summary>
        internal bool GetFpTmp_(CESEnum_ScopeOfFpMatch scopeOfMatch, CESEnum_RtnTypeOnFpMatched rtnType, CESEnum_FldMeanForFpMatch fldMean, bool newCase, string wiId,
                                 string v, ref string userIds, ref string userTmps)
        {
            // Resets filters so conditions from an earlier query on this instance do not narrow
            // this one.
            ClearValuesAndFilter();
            // Every scope starts from users whose fingerprints have been gathered; the switch
            // below only adds conditions.
            this.MainTable.SetFilter("fpGathered", 1, "=");
            // Passed as the role-join argument of _GetMainTable. It is set to false in every
            // branch that filters a sub table (ES_WiTodo or ES_v_UserRole) instead of the main
            // table.
            bool isJoinRole = true;

            switch (scopeOfMatch)
            {
                case CESEnum_ScopeOfFpMatch.kUserOnThisSession:
                    this.MainTable.SetFilter("UserId", this.m_oConnState.loginInfo.userId, "=");
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersCanLoginWithFp:
                    this.MainTable.SetFilter("FpEnabled", 1, "=");
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersThisWiTodo:
                    // A new case matches only the session's user; an existing case narrows users
                    // through the ES_WiTodo rows of wiId.
                    if (newCase)
                        this.MainTable.SetFilter("UserId", this.m_oConnState.loginInfo.userId, "=");
                    else
                    {
                        this.SubTable("ES_WiTodo").SetFilter("WiId", wiId, "=");
                        isJoinRole = false;
                    }
                    break;
                case CESEnum_ScopeOfFpMatch.kUsersInFldScope:
                    // v is compared by equality with the column chosen by fldMean. An fldMean
                    // value not listed adds no condition, leaving every gathered user in scope.
                    switch (fldMean)
                    {
                        case CESEnum_FldMeanForFpMatch.kMatchUserName:
                            this.MainTable.SetFilter("UserName", v, "=");
                            break;
                        case CESEnum_FldMeanForFpMatch.kMatchUserLogin:
                            this.MainTable.SetFilter("UserLogin", v, "=");
                            break;
                        case CESEnum_FldMeanForFpMatch.kMatchDeptNo:
                            this.SubTable("ES_v_UserRole").SetFilter("DeptNo", v, "=");
                            isJoinRole = false;
                            break;
                        case CESEnum_FldMeanForFpMatch.kMatchDeptFullName:
                            this.SubTable("ES_v_UserRole").SetFilter("DeptFullName", v, "=");
                            isJoinRole = false;
                            break;
                        case CESEnum_FldMeanForFpMatch.kMatchRoleName:
                            this.SubTable("ES_v_UserRole").SetFilter("RoleName", v, "=");
                            isJoinRole = false;
                            break;
                    }
                    break;
            }

            //---get data
            string fld = "";
            // kRtnConst returns the numeric UserId, and the other two return name or login. Any
            // other value leaves fld empty.
            switch (rtnType)
            {
                case CESEnum_RtnTypeOnFpMatched.kRtnUserName:
                    fld = "UserName";
                    break;
                case CESEnum_RtnTypeOnFpMatched.kRtnUserLogin:
                    fld = "UserLogin";
                    break;
                case CESEnum_RtnTypeOnFpMatched.kRtnConst:
                    fld = "UserId";
                    break;
            }

            string others = fld + ",fpTemplate1,fpTemplate2";
            // Loads only the return field and the two template columns. On failure the output
            // lists are left as they were.
            if (!this._GetMainTable(false, isJoinRole, false, false, "", others, false)) return false;

            string fpTmp = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                fpTmp = this.MainTable.GetFldText("fpTemplate1", i);
                if (!string.IsNullOrEmpty(fpTmp))
                {
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText(fld, i), ref userIds, ",", true);
                    Pubfunc.f_appItemToList(fpTmp, ref userTmps, ",", true);
                }
                fpTmp = this.MainTable.GetFldText("fpTemplate2", i);
                if (!string.IsNullOrEmpty(fpTmp))
                {
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText(fld, i), ref userIds, ",", true);
                    Pubfunc.f_appItemToList(fpTmp, ref userTmps, ",", true);
                }
            }

            return true;
        }

        #endregion

        #region for usercodes

        /// <summary>
        /// Loads a few columns for the comma-separated ids and throws through ThrowError if the
        /// list query fails. Each row becomes an ESUser added under both its name and its id.
        /// </summary>
        internal ESUsers GetAllSimple_(string userIds)
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("UserId", userIds, false);

            if (!MainTable.GetList(false, "UserId,UserName,DeptId,DeptName,UserLogin,RoleNames,DeptNo,LinkId", "", false))
                ThrowError(MainTable.ErrInfo);

            ESUsers users = new ESUsers();
            ESUser u = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                u = _GetBO(i, false, false, false, false);
                users.Add(u.Name, u, u.Id);
            }
            return users;
        }

        /// <summary>
        /// Reads ES_v_UserRs through a raw recordset and maps UserId to UserLogin. When the
        /// recordset cannot be opened, the error is set and an empty dictionary is returned.
        /// </summary>
        internal Dictionary<int, string> GetAllSimple()
        {
            Dictionary<int, string> dic = new Dictionary<int, string>();
            BOTable tab = SubTable("ES_v_UserRs");
            tab.ClearFilter();
            IESRecordset rs = tab.GetRs(false, "UserId,UserLogin", "", 0, false, false, false);
            // A using block accepts a null resource, so the null check inside still runs and
            // nothing is disposed in that case.
            using (rs)
            {
                if (rs == null)
                {
                    SetErr(tab.ErrInfo);
                    return dic;
                }
                while (rs.eof == false)
                {
                    // The first row for a UserId wins and later duplicates are skipped. A missing
                    // UserId reads as 0 and a missing login reads as an empty string.
                    if (!dic.ContainsKey(rs.get_fieldsInt("UserId", 0)))
                        dic.Add(rs.get_fieldsInt("UserId", 0), rs.get_fieldsText("UserLogin", ""));
                    rs.MoveNext();
                }
            }
            return dic;
        }
        #endregion

        #region 短信验证码
        /// <summary>
        /// userInfo must hold at least three comma-separated parts in the order name, id, phone.
        /// Fewer parts throw IndexOutOfRangeException, and a non-numeric id makes int.Parse throw,
        /// so the name itself must not contain a comma.
        /// </summary>
        public void SendVerCode(string userInfo, string verCode, int validPeriod)//userinfo = userName + "," + userId + "," + mobilePhone
        {
            string[] uis = userInfo.Split(',');
            string userName = uis[0];
            int userId = int.Parse(uis[1]);
            string mobilePhone = uis[2];

            ESSysSettingRepo sysRepo = new ESSysSettingRepo();
            sysRepo.Connect(this.m_oConnState, "", "");
            cESSysSetting opt = sysRepo.GetOption(false);

            RenteRelSettingRepo gw = new RenteRelSettingRepo();
            gw.Connect(this.st, "", "");

            // The SMS title is the configured LoginTitle, or message 21216 when that is empty. An
            // empty text from MakeSmsTxt counts as failure and is raised with the settings
            // repository's error.
            string t = gw.MakeSmsTxt(0, string.IsNullOrEmpty(opt.LoginTitle) ? this.GetErrMsg(21216) : opt.LoginTitle, verCode, validPeriod, this.st.loginInfo.appName);
            if (string.IsNullOrEmpty(t))
            {
                ThrowError(gw.ErrInfo);
            }

            // The message is not sent here. It is queued in wait state with priority 6 through
            // RenteRelQ.Push, and a failed push is raised with the queue's error.
            CESType_SmSend sm = new CESType_SmSend();
            sm.AppId = this.m_oConnState.loginInfo.appId;
            sm.MobilePhone = mobilePhone;
            sm.Pri = 6;
            sm.UserId = userId;
            sm.SmText = t;
            sm.SmType = CESEnum_SmType.smVerify;
            sm.State = CESEnum_SmState.smwait;
            sm.UserName = userName;
            sm.CreTime = DateTime.Now;

            RenteRelQ q = new RenteRelQ();
            q.Connect(this.m_oConnState, "", "");
            if (!q.Push(sm))
            {
                ThrowError(q.ErrInfo);
            }
        }
        #endregion

        //before import users
        public IESRecordset checkInitDataByPage(bool hasDeptNo,bool hasDeptName, int maxCols, object[,] arrCol, object[,] arrV, int allColsNum = 14)
        {
            // Always runs the check in page mode, which skips the within-file duplicate checks and
            // adds the roleNameNotExists column.
            return this.checkInitData_(hasDeptNo,hasDeptName,true, arrCol, arrV, allColsNum);
        }
        #region check user data(non-builtin users)
        /// <summary>
        /// Copies the mapped sheet values into a work table and fills its result columns with a
        /// series of UPDATE statements: department resolution from F1/F2, role resolution from F12,
        /// duplicate flags on F5 (name) and F7 (login), and existence flags against ES_User. It
        /// then returns every staged row. allColsNum must be at least 12, because the updates read
        /// F12.
        /// </summary>
        private IESRecordset checkInitData_(bool hasDeptNo,bool hasDeptName, bool byPage, object[,] arrCol, object[,] arrV, int allColsNum = 14)
        {
            int i, j, colNo;
            string sql = "";
            cESParams ps = new cESParams();

            // Any DBMSType other than 0 takes the branch named sqlite. SQL Server uses the session
            // temp table #InitUsers, while the others use a real table with a random suffix that
            // is dropped after the query.
            bool sqlite = this.m_oDba.DBMSType != 0;

            string tabInit = "#InitUsers";
            if (sqlite)
            {
                tabInit = "InitUsers" + Pubfunc.RandomNo();
            }

            BOTable tab1 = new BOTable();
            tab1.SetTableName(tabInit, "", "", "", "");
            // Id is removed from the insert field list below, so its values come from the
            // database. The duplicate checks treat the row with the lower Id as the first
            // occurrence.
            tab1.AddField("Id", ESDataTypes.kvardecimal, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, true);
            for (i = 1; i <= allColsNum; i++)
            {
                tab1.AddField("F" + i.ToString(), ESDataTypes.kvarchar, "", "", 2000, false);
            }
            tab1.AddField("roleIds", ESDataTypes.kvarchar, "", "", 200, false);
            tab1.AddField("deptId", ESDataTypes.kvardecimal, "", "", 15, false);
            tab1.AddField("roleNameExists", ESDataTypes.kvarchar, "", "", 2000, false);
            tab1.AddField("nameExist", ESDataTypes.kvardecimal, "", "", 0, false);
            tab1.AddField("loginExist", ESDataTypes.kvardecimal, "", "", 0, false);
            tab1.AddField("nameDuplicate", ESDataTypes.kvardecimal, "", "", 0, false);
            tab1.AddField("loginDuplicate", ESDataTypes.kvardecimal, "", "", 0, false);
            tab1.AddField("roleDeptExists", ESDataTypes.kvarchar, "", "", 2000, false);

            tab1.AddField("PwdLegal", ESDataTypes.kvardecimal, "", "", 0, false);
            if (byPage)
                tab1.AddField("roleNameNotExists", ESDataTypes.kvardecimal, "", "", 0, false);

            // The table joins the repository's connection before the transaction begins, so
            // creation, inserts and updates all run on one connection. A SQL Server #temp table is
            // only visible on that connection.
            tab1.JoinTrans(this.m_oDba);

            this.m_oDba.BeginTrans();

            if (!tab1.Create())
                ThrowError(tab1.ErrInfo);

            // Indexes on Id, F5 and F7 back the self-joins and the ES_User lookups that compare
            // those columns.
            DBHelper.CreateIndex(this.m_oDba, tab1.TableName, "idx_Id", "Id", false, false);
            DBHelper.CreateIndex(this.m_oDba, tab1.TableName, "idx_F5", "F5", false, false);
            DBHelper.CreateIndex(this.m_oDba, tab1.TableName, "idx_F7", "F7", false, false);

            // Rows are read from index 1 through GetLength(0), which fits an array whose first
            // dimension starts at 1. Source row j is written to table record j-1.
            int maxRows = arrV.GetLength(0);
            string fldName = "";
            for (i = 0; i < arrCol.GetLength(0); i++)
            {
                // Each arrCol row maps a source column of arrV (element 0) to a target field
                // number (element 1). A null or 0 target skips the column. Example: {3, 5} copies
                // arrV column 3 into F5, the user name.
                switch (arrCol[i, 1])
                {
                    case null:
                        continue;
                }
                colNo = (int)arrCol[i, 1];
                if (colNo == 0) continue;
                fldName = string.Format("F{0}", colNo);
                for (j = 1; j <= maxRows; j++)
                {
                    tab1.SetFldValue(fldName, arrV[j, (int)arrCol[i, 0]], j - 1, false, null, Enum_FldValueState.normal, true);
                }
            }

            // All fields except Id are inserted in one Add2DB call, and a failure is raised
            // through ThrowError.
            string flds = tab1.FldNames(EnumFldPrefix.none);
            Pubfunc.f_removeItemFromList("Id", ref flds, ",");
            if (!tab1.Add2DB(-1, flds, true))
            {
                ThrowError(tab1.ErrInfo);
            }

            // Rows whose non-empty F1 matches an ES_Dept number get the department's canonical
            // number, name and deptId written back.
            if (hasDeptNo)
            {
                if (sqlite)
                {
                    sql = "update " + tabInit + " a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from ES_Dept b where a.F1 <> '' and b.deptNo = a.F1";

                }
                else
                {
                    sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tabInit + " a,ES_Dept b where a.F1 <> '' and b.deptNo = a.F1";

                }
                m_oDba.ExecSql(ref sql, ps, "", false);
            }
            // Rows still at deptId 0 are matched on F2, first against the department full name and
            // then against the short deptName. Because of this order, a full-name match takes
            // precedence and the second statement only fills rows the first left unmatched.
            if (hasDeptName)
            {
                if (sqlite)
                {
                    sql = "update " + tabInit + " a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.FullName = a.F2";


                }
                else
                {
                    sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tabInit + " a,ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.FullName = a.F2";
                }
                m_oDba.ExecSql(ref sql, ps, "", false);

                if (sqlite)
                    sql = "update " + tabInit + " a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.deptName = a.F2";
                else
                    sql = "update a set a.F1 = b.deptNo,a.F2 = b.deptName,a.deptId = b.deptId from " + tabInit + " a,ES_Dept b where a.deptId = 0 and a.F2 <> '' and b.deptName = a.F2";
                m_oDba.ExecSql(ref sql, ps, "", false);
            }
            // Role names in F12 are resolved by database functions into roleIds and
            // roleNameExists. SQL Server needs the dbo schema prefix, and page mode also fills
            // roleNameNotExists.
            if (sqlite)
            {
                sql = "update " + tabInit + " a set a.roleIds = fJoinRoleIds(a.F12),a.roleNameExists = fJoinRoleNames(a.F12)";
                if (byPage)
                    sql += ",a.roleNameNotExists = fCheckRoleNameNotExists(a.F12)";
                sql += " where a.F12 <> ''";
            }
            else
            {
                sql = "update a set a.roleIds = dbo.fJoinRoleIds(a.F12),a.roleNameExists = dbo.fJoinRoleNames(a.F12)";
                if (byPage)
                    sql += ",a.roleNameNotExists = dbo.fCheckRoleNameNotExists(a.F12)";
                sql += " from " + tabInit + " a where a.F12 <> ''";
            }
            m_oDba.ExecSql(ref sql, ps, "", false);

            // Runs only for rows that have both a resolved department and at least one resolved
            // role id.
            if (sqlite)
            {
                sql = "update " + tabInit + " a set a.roleDeptExists = fCheckRoles(a.deptId,a.roleNameExists) where a.deptId > 0 and a.roleIds <> ''";
            }
            else
            {
                sql = "update a set a.roleDeptExists = dbo.fCheckRoles(a.deptId,a.roleNameExists) from " + tabInit + " a where a.deptId > 0 and a.roleIds <> ''";
            }
            m_oDba.ExecSql(ref sql, ps, "", false);
            //----

            if (!byPage)
            {
                //--check dup
                if (sqlite)
                    sql = "update " + tabInit + " a set a.nameDuplicate = 1 where a.F5 <> '' and exists (select 1 from " + tabInit + " b where b.Id < a.Id and b.F5 = a.F5)";
                else
                    sql = "update a set a.nameDuplicate = 1 from " + tabInit + " a where a.F5 <> '' and exists (select 1 from " + tabInit + " b where b.Id < a.Id and b.F5 = a.F5)";
                // Outside page mode, a row is flagged nameDuplicate when an earlier row (lower Id)
                // has the same non-empty F5. Example: Ids 1, 2 and 3 all named X, so rows 2 and 3
                // are flagged and row 1 is not.
                m_oDba.ExecSql(ref sql, ps, "", false);

                if (sqlite)
                    sql = "update " + tabInit + " a set a.loginDuplicate = 1 where a.F7 <> '' and exists (select 1 from " + tabInit + " b where b.Id < a.Id and b.F7 = a.F7)";
                else
                    sql = "update a set a.loginDuplicate = 1 from " + tabInit + " a where a.F7 <> '' and exists (select 1 from " + tabInit + " b where b.Id < a.Id and b.F7 = a.F7)";
                // The same first-occurrence rule applies to logins in F7, setting loginDuplicate.
                m_oDba.ExecSql(ref sql, ps, "", false);
            }
            //-----

            //--check existing
            if (sqlite)
                sql = "update " + tabInit + " a set a.nameExist = 1 where a.F5 <> '' and exists (select 1 from ES_User b where b.userName = a.F5)";
            else
                sql = "update a set a.nameExist = 1 from " + tabInit + " a where a.F5 <> '' and exists (select 1 from ES_User b where b.userName = a.F5)";
            // nameExist marks rows whose F5 already exists as a userName in ES_User, and
            // loginExist below does the same for F7 against userLogin.
            m_oDba.ExecSql(ref sql, ps, "", false);

            if (sqlite)
                sql = "update " + tabInit + " a set a.loginExist = 1 where a.F7 <> '' and exists (select 1 from ES_User b where b.userLogin = a.F7)";
            else
                sql = "update a set a.loginExist = 1 from " + tabInit + " a where a.F7 <> '' and exists (select 1 from ES_User b where b.userLogin = a.F7)";
            m_oDba.ExecSql(ref sql, ps, "", false);


            sql = string.Format("select * from {0}", tabInit);
            // Every staged row is returned with its flags. Outside SQL Server the random-named
            // table is then dropped in its own transaction, while a #temp table lasts until its
            // session ends.
            IESRecordset rs = this.m_oDba.CommitQuery(sql, ps, "", false, true);

            if(sqlite)
            {
                this.m_oDba.BeginTrans();
                DBHelper.DropTable(this.m_oDba, tabInit);
                this.m_oDba.CommitTrans();
            }

            return rs;
        }
        #endregion

        
        /// <summary>
        /// 删除之前，返回删除的提示。
        /// </summary>
        /// <param name="userIds"></param>
        public string GetMessageBeforeDelete(string userIds)
        {
            if (string.IsNullOrEmpty(userIds)) return "";
            IESRecordset rs = null;
            string msg = "";
            try
            {
                cESParams ps = new cESParams();
                int formOfRepair = 0;
                int workTodoNum = 0;
                int wfPendingNum = 0;
                string userName = "";
                // Only this first segment goes through string.Format now, receiving the
                // DBMS-specific null-replacement function. The {0} placeholders in the segments
                // appended after it stay literal until each batch fills them with its id list.
                string sql = string.Format("select {0}(t1.cnt,0),{0}(t2.cnt,0),{0}(t3.cnt,0),u.UserName", SqlHelper.IsNullFunc(this.m_oDba.DBMSType));
                sql += " from ES_User u";
                sql += " left join (select count(1) cnt,FillUser uId from ES_RepCase where FillUser in ({0}) group by FillUser) t1 on u.UserId = t1.uId";
                sql += " left join (select count(1) cnt,ComBy uId from ES_v_Wi_done where ComBy in ({0}) group by ComBy) t2 on u.UserId = t2.uId";
                sql += " left join (select count(1) cnt,TodoUserId uId from ES_v_Wi_todo where TodoUserId in ({0}) group by TodoUserId) t3 on u.UserId = t3.uId";
                sql += " where u.UserId in ({0})";

                List<string> aUserId = new List<string>();
                string[] userIdAry = userIds.Split(',');
                string strT = "";
                int left = 0;
                int expIn = 0;
                while (left < userIdAry.Length)
                {
                    // Tokens that do not parse as integers become -1, so only integers reach the
                    // IN list.
                    aUserId.Add(int.TryParse(userIdAry[left].Trim(), out int id) ? id.ToString() : "-1");

                    // A batch is run when expIn reaches 1999 or at the last id. Because expIn
                    // restarts at 1 after a reset, the first batch holds 2000 ids and later full
                    // batches 1999. Example: 4500 ids run as 2000, 1999 and 501.
                    if ((expIn == 1999) || (left == userIdAry.Length - 1))
                    {
                        strT = string.Format(sql, string.Join(",", aUserId.ToArray()));
                        rs = this.m_oDba.ExecQuery(strT, ps, "");
                        if (rs.eof || rs.rowCount == 0) return "";

                        while (rs.eof == false)
                        {
                            formOfRepair = rs.get_fieldsInt(0, 0);
                            workTodoNum = rs.get_fieldsInt(1, 0);
                            wfPendingNum = rs.get_fieldsInt(2, 0);
                            userName = rs.get_fieldsText(3, "");
                            if ((formOfRepair != 0) || (workTodoNum != 0) || (wfPendingNum != 0))
                                Pubfunc.f_appItemToList(this.GetErrMsg(21219, userName, formOfRepair.ToString(), workTodoNum.ToString(), wfPendingNum.ToString()), ref msg);
                            rs.MoveNext();
                        }

                        expIn = 0;
                        aUserId.Clear();
                    }
                    left += 1;
                    expIn += 1;
                }

                if (!string.IsNullOrEmpty(msg))
                    msg += ResourceExternal.LoadResString("R21220", "");

                return msg;
            }
            finally
            {
                if (rs != null)
                    rs.Dispose();
            }
        }

        #region for get user auth
        /// <summary>
        /// Filters ES_v_BoAclUser_0 by the user id and reads row 0 into a new ESUser through
        /// _GetBO_UserAuth. Any exception is recorded through SetErr and the method returns null.
        /// </summary>
        public ESUser GetUserAuth(int userId)
        {
            try
            {
                ESUser u = new ESUser();
                BOTable tab = SubTable("ES_v_BoAclUser_0");
                tab.Connect(this.m_oConnState);
                tab.SetFilter("UserId", userId, "=");
                tab.GetList(false, "", "", false);
                _GetBO_UserAuth(ref u, 0);
                return u;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESUserRepo.GetUserAuth: " + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        #endregion

        #region 同步数据库用户
        /// <summary>
        /// 多用户账号同步到所有数据库
        /// </summary>
        /// <param name="maindb"></param>
        /// <returns></returns>
        public bool SynchronousUserToOtherdb(string maindb)
        {
            // Loads all users of every application database, then for each ordered pair of
            // distinct databases saves into the target the source users whose name and login are
            // both absent there. Saved users carry no id, department or roles. When maindb is
            // given, every other database then takes passwords from maindb for users whose name
            // and login both match.
            bool tn = false;
            try
            {
                this.BeginTrans(ref tn);

                //---
                string strDB;
                //---
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "ESSystem", "");
                //--
                strDB = appRepo.GetAllAppDb();
                // With no application databases there is nothing to copy, and the call reports
                // success.
                if (string.IsNullOrEmpty(strDB)) return true;
                string[] dbs = strDB.Split(',');
                Dictionary<string, ESUsers> arrUsers = new Dictionary<string, ESUsers>();
                for (int i = 0; i < dbs.Length; i++)
                {
                    ESUserRepo u = new ESUserRepo();
                    //--
                    u.Connect(this.m_oConnState, dbs[i], "");

                    ESUsers users = u.GetList("", 0, -1, "");
                    if (users == null)
                    {
                        SetErr(appRepo.ErrDescription, CESEnum_ErrType.Customed);
                        return false;
                    }
                    arrUsers.Add(dbs[i], users);
                }

                // Example: A holds X and B holds Y, so X is saved into B and Y into A. With three
                // databases, each pair is visited in both directions.
                foreach (KeyValuePair<string, ESUsers> kv in arrUsers)
                {
                    ESUsers users = kv.Value;
                    foreach (KeyValuePair<string, ESUsers> kv1 in arrUsers)
                    {
                        if (kv1.Key != kv.Key)
                        {
                            //more users
                            ESUsers more = kv1.Value;
                            ESUser u;
                            ESUserRepo repo = new ESUserRepo();
                            repo.Connect(this.m_oConnState, kv1.Key, "");


                            foreach (ESUser eu in users)
                            {
                                u = more.Item(eu.Name);
                                // A source user is skipped when the target already has the same
                                // name or the same login.
                                if (u == null && !more.ExistLogin(eu.Login))
                                {
                                    u = eu;
                                    u.Id = 0;
                                    u.DeptId = 0;
                                    u.DeptName = "";
                                    u.DeptNo = "";
                                    u.DeptPath = "";
                                    u.RoleNames = "";
                                    if (!repo.Save(ref u, false))
                                    {
                                        throw new Exception(repo.ErrDescription);
                                    }
                                    // Recording the saved user in the target's in-memory list lets
                                    // later source databases see it and not save the same name
                                    // into that target again.
                                    more.Add(u.Name, u, 0);
                                }
                            }
                        }
                    }
                }

                //-----
                if (!string.IsNullOrEmpty(maindb))
                {
                    foreach (KeyValuePair<string, ESUsers> kv in arrUsers)
                    {
                        if (kv.Key != maindb)
                        {
                            //-----
                            // 同步改密码
                            string sql = "update " + kv.Key + "..ES_User set UserPwd = b.UserPwd, PwdDate = GETDATE(), UpdTime = GETDATE() ";
                            sql += "from " + kv.Key + "..ES_User a, " + maindb + "..ES_User b ";
                            sql += "where a.UserName = b.UserName and a.UserLogin = b.UserLogin";
                            // MySQL and PostgreSQL use now() instead of GETDATE(). Every engine
                            // other than SQL Server addresses tables as db.table instead of
                            // db..table.
                            if (this.m_oDba.DBMSType == DBMSTypes.kMysql || this.m_oDba.DBMSType == DBMSTypes.kPostgreSQL)
                            {
                                sql = sql.Replace("GETDATE()", "now()");
                            }
                            if (this.m_oDba.DBMSType != DBMSTypes.kMicrosoftSQLServer)
                            {
                                sql = sql.Replace(kv.Key + "..", kv.Key + ".");
                                sql = sql.Replace(maindb + "..", maindb + ".");
                            }
                            // Only UserPwd, PwdDate and UpdTime change, and PwdDate is set to the
                            // current time on every matched row.
                            this.m_oDba.ExecSql(ref sql, null, "");
                        }
                    }
                }

                return this.CommitTrans(ref tn);
            }
            catch (Exception exception1)
            {
                this.SetErr("Error in ESUserRepo.SynchronousUserToOtherdb: " + exception1.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(tn);
            }
        }

        /// <summary>
        /// 从主库同步用户到当前库
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public bool SynchronousUserToThisdb(string db)
        {
            // Copies every user of the first database listed by GetAllAppDb into db. Non-built-in
            // users lose id, department and roles before saving, while built-in users keep them.
            // Any exception is recorded and the method returns false.
            bool tn = false;
            try
            {
                this.BeginTrans(ref tn);

                //---
                string strDB;
                //---
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "", "");
                //--
                strDB = appRepo.GetAllAppDb();
                if (string.IsNullOrEmpty(strDB)) return true;
                string[] dbs = strDB.Split(',');
                ESUsers users;
                ESUser u;
                ESUserRepo repo = new ESUserRepo();
                repo.Connect(this.m_oConnState, dbs[0], "");

                users = repo.GetList("");

                if (users == null)
                {
                    SetErr(appRepo.ErrDescription, CESEnum_ErrType.Customed);
                    return false;
                }
                repo = new ESUserRepo();
                repo.Connect(this.m_oConnState, db, "");

                foreach (ESUser item in users)
                {
                    u = item;
                    if (!u.BuiltIn)
                    {
                        u.Id = 0;
                        u.DeptId = 0;
                        u.DeptName = "";
                        u.DeptNo = "";
                        u.DeptPath = "";
                        u.RoleNames = "";
                    }
                    repo.Save(ref u, false); ;
                }
                return this.CommitTrans(ref tn);
            }
            catch (Exception exception1)
            {
                this.SetErr("Error in ESUserRepo.SynchronousUserToThisdb: " + exception1.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(tn);
            }
        }

        #region 
        /// <summary>
        /// 删除用户账号时随之同步删除
        /// </summary>
        /// <param name="userIds"></param>
        private void SynchronousUserWhenDelete(string userIds)
        {
            // Collects the names and logins of the given ids in this database, then in each other
            // application database deletes users matching any of those names or any of those
            // logins through Delete_n. Exceptions end the method silently, and EndTrans still
            // runs.
            bool tn = false;
            try
            {
                BeginTrans(ref tn);
                // Returning after BeginTrans is allowed, because the finally block still calls
                // EndTrans.
                if (string.IsNullOrEmpty(userIds)) return;

                // Runs only when the consolidated-account setting is on.
                if (!IsConsolidatedAccount()) return;
                ClearValuesAndFilter();
                this.MainTable.SetFilterIn("UserId", userIds, false);
                if (!this.MainTable.GetList(false, "UserName,UserLogin", "", false)) return;
                if (this.MainTable.RecordNum == 0) return;

                string userName = "";
                string userLogin = "";
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText("UserName", i), ref userName, ",", false);
                    Pubfunc.f_appItemToList(this.MainTable.GetFldText("UserLogin", i), ref userLogin, ",", false);
                }

                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(userLogin)) return;

                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "ESSystem", "");
                string strDB = appRepo.GetAllAppDb();
                if (string.IsNullOrEmpty(strDB)) return;

                string sql = "";
                string userIds1 = "";
                string msg = "";
                CLDBCommon.IESRecordset rs;
                cESParams ps;

                string[] dbs = strDB.Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    // The current database is skipped, since the caller deletes there itself.
                    if (dbs[i] == this.m_oConnState.db) continue;

                    sql = "select userId from [" + dbs[i] + "]..ES_User ";
                    // Single quotes are doubled and commas become quoted separators. Example:
                    // names Ann,Bob become IN ('Ann','Bob').
                    sql += "where UserName in ('" + userName.Replace("'", "''").Replace(",", "','") + "') or UserLogin in ('" + userLogin.Replace("'", "''").Replace(",", "','") + "')";
                    ps = new cESParams();
                    rs = this.m_oDba.ExecQuery(sql, ps, "");
                    if (rs.eof || rs.rowCount == 0) continue;
                    userIds1 = "";
                    while (rs.eof == false)
                    {
                        Pubfunc.f_appItemToList(rs.get_fieldsInt("userId", 0).ToString(), ref userIds1, ",", false);
                        rs.MoveNext();
                    }

                    ESUserRepo repo = new ESUserRepo();
                    repo.Connect(this.m_oConnState, dbs[i], "");
                    repo.Delete_n(userIds1, ref msg, ref msg, false);
                }

                this.CommitTrans(ref tn);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                EndTrans(tn);
            }
        }

        /// <summary>
        /// 添加更新账号时随之同步
        /// </summary>
        /// <param name="u"></param>
        /// <param name="isNew"></param>
        private void SynchronousUserWhenAddUpdate(ESUser u, bool isNew, bool checkConsolidated = true, bool changePwd = false)
        {
            // Pushes an added or changed user to every other application database. A new user is
            // copied with id, department and roles cleared. An existing user is looked up in each
            // target by its previous name, Name_0. With changePwd only the password fields are
            // copied and PwdDate is reset to its default; otherwise name, login, password fields
            // and the three external user ids are copied. checkConsolidated false skips the
            // setting check, and exceptions are swallowed.
            bool tn = false;
            try
            {
                this.BeginTrans(ref tn);

                if (checkConsolidated)
                {
                    if (!IsConsolidatedAccount()) return;
                }

                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(this.m_oConnState, "ESSystem", "");

                string strDB = appRepo.GetAllAppDb();
                if (string.IsNullOrEmpty(strDB)) return;

                string[] dbs = strDB.Split(',');
                for (int i = 0; i < dbs.Length; i++)
                {
                    if (dbs[i] == this.m_oConnState.db) continue;

                    ESUserRepo repo = new ESUserRepo();
                    repo.Connect(this.m_oConnState, dbs[i], "");

                    ESUser u1;
                    if (isNew)
                    {
                        // Copy_ gives each target database its own object, so clearing ids here
                        // leaves the caller's user intact.
                        u1 = u.Copy_();
                        u1.Id = 0;
                        u1.DeptId = 0;
                        u1.DeptName = "";
                        u1.DeptNo = "";
                        u1.DeptPath = "";
                        u1.RoleNames = "";
                    }
                    else
                    {
                        u1 = repo.GetOne(u.Name_0, CESEnum_KeyName.esbyname, null);
                        if (changePwd)
                        {
                            u1.PwdInDB = u.PwdInDB;
                            u1.PwdType = u.PwdType;
                            u1.PwdMd5SM4 = u.PwdMd5SM4;
                            u1.PwdDate = default;
                        }
                        else
                        {
                            u1.Name = u.Name;
                            u1.Login = u.Login;
                            u1.PwdInDB = u.PwdInDB;
                            u1.PwdType = u.PwdType;
                            u1.PwdMd5SM4 = u.PwdMd5SM4;
                            u1.WxUserId = u.WxUserId;
                            u1.DingUserId = u.DingUserId;
                            u1.FsUserId = u.FsUserId;
                        }
                    }
                    repo.Save(ref u1, false);
                }

                this.CommitTrans(ref tn);
                return;
            }
            catch (Exception)
            {
                return;

            }
            finally
            {
                EndTrans(tn);
            }
        }

        /// <summary>
        /// Reads the system option from ESSystem. A missing option counts as not consolidated.
        /// </summary>
        private bool IsConsolidatedAccount()
        {
            ESSysSettingRepo sysOptionRepo = new ESSysSettingRepo();
            sysOptionRepo.Connect(this.m_oConnState, "ESSystem", "");
            cESSysSetting opt = sysOptionRepo.GetOption(false);
            if (opt == null) return false;
            return opt.ConsolidatedAccount;
        }
        #endregion

        #endregion
        #region 同步数据库用户扩展

        /// <summary>
        /// Sets each signature's UserId from its owner and saves it through a repository joined to
        /// this connection's transaction. The first failure is thrown, caught, recorded through
        /// SetErr, and the method returns false.
        /// </summary>
        private bool SaveSignatures(ESUsers users)
        {
            int id = 0;
            try
            {
                ESSignatureRepo repo = new ESSignatureRepo();
                repo.JoinTrans(this.m_oDba);
                foreach (ESUser user in users)
                {
                    foreach (ESSignature sig in user.Signatures)
                    {
                        sig.UserId = user.Id;
                        if (!repo.Save(sig, ref id))
                        {
                            ThrowError(repo.ErrInfo);
                        }
                    }
                }
                return true;
            }
            catch (Exception exp)
            {
                SetErr(exp);
                return false;
            }
        }

        #endregion

        #region im

        /// <summary>
        /// Returns the contacts of userId, narrowed to contactIds when given. On a query failure or
        /// exception the error is set and the method returns null.
        /// </summary>
        public ImUserContacts GetImUserContact(int userId, string contactIds = "")
        {
            ClearErr();
            try
            {
                ImUserContacts srs = new ImUserContacts();
                BOTable tab = SubTable("ES_ImUserContact");
                tab.ClearValuesAndFilter();
                tab.SetFilter("UserId", userId, "=");
                if (!string.IsNullOrEmpty(contactIds))
                {
                    tab.SetFilterIn("contactId", contactIds, false);
                }
                if (!tab.GetList(false, ""))
                {
                    SetErr(tab.ErrDescription, CESEnum_ErrType.Customed);
                    return null;
                }
                _GetBO_ImUserContact(ref srs);

                return srs;
            }
            catch (Exception e)
            {
                SetErr(e);
                return null;
            }

        }

        /// <summary>
        /// Reads the rows from the last GetList on ES_ImUserContact, so it must follow that call.
        /// Each contact is added under its alias and its contact id.
        /// </summary>
        private void _GetBO_ImUserContact(ref ImUserContacts l)
        {
            BOTable tab = SubTable("ES_ImUserContact");
            ImUserContact u;
            for (int i = 0; i < tab.RecordNum; i++)
            {
                u = new ImUserContact();
                u.UserId = tab.GetFldValue<int>("UserId", i);
                u.ContactId = tab.GetFldValue<int>("contactId", i);
                u.Alias = tab.GetFldValue<string>("alias", i);
                u.GrpName = tab.GetFldValue<string>("grpName", i);
                l.Add(u.Alias, u, u.ContactId);
            }
        }

        /// <summary>
        /// Returns the group names stored for userId, in query order. On a query failure or
        /// exception the error is set and the method returns null.
        /// </summary>
        public List<string> GetImContactGrp(int userId)
        {
            ClearErr();
            try
            {
                List<string> srs = new List<string>();
                BOTable tab = SubTable("ES_ImContactGrp");
                tab.ClearValuesAndFilter();
                tab.SetFilter("UserId", userId, "=");

                if (!tab.GetList(false, ""))
                {
                    SetErr(tab.ErrDescription, CESEnum_ErrType.Customed);
                    return null;
                }

                for (int i = 0; i < tab.RecordNum; i++)
                {
                    srs.Add(tab.GetFldValue<string>("grpName", i));
                }

                return srs;
            }
            catch (Exception e)
            {
                SetErr(e);
                return null;
            }

        }
        #endregion
    }
