/*
 * Manages user data in the shared user database: IM contacts and contact groups, name-to-id
 * lookups, additional user properties, account state, and saving, importing, deleting and
 * unlinking global users across application databases. Most write methods follow one pattern:
 * BeginTrans(ref needCommit), fill the MainTable or a SubTable buffer, call Add2DB, Update2DB or
 * Delete, then CommitTrans(ref needCommit), with EndTrans(needCommit) in a finally block. The
 * MainTable and SubTable buffers belong to this repo and persist between calls, so methods clear
 * values or filters before filling them. Failures are recorded through SetErr and reported as a
 * false or null result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;
using Newtonsoft.Json;

    public partial class ESUserRepo : BOSet
    {
        /// <summary>
        /// Removes the contact link in both directions, first the row (userId, contactId) and then
        /// the row (contactId, userId). For example, userId 5 and contactId 9 deletes rows 5→9 and
        /// 9→5. Both deletes share one transaction, and a failing delete returns before CommitTrans
        /// is reached.
        /// </summary>
        public bool DelImContact(int userId, int contactId)
        {
            // BeginTrans sets this flag by reference, and the same flag goes to CommitTrans and to
            // EndTrans in the finally block. An early return therefore reaches EndTrans without a
            // commit.
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                BOTable boContact = SubTable("ES_ImUserContact");
                // The sub-table buffer belongs to the repo and can still hold values or filters
                // from an earlier call, so it is reset before the first filter is set.
                boContact.ClearValuesAndFilter();
                boContact.SetFilter("UserId", userId);
                boContact.SetFilter("contactId", contactId);
                if (!boContact.Delete(true, 0, -1))
                {
                    SetErr(boContact.ErrInfo);
                    return false;
                }
                // Resetting again makes the reverse-direction delete start from an empty filter
                // instead of combining it with the first pair.
                boContact.ClearValuesAndFilter();
                boContact.SetFilter("UserId", contactId);
                boContact.SetFilter("contactId", userId);
                if (!boContact.Delete(true, 0, -1))
                {
                    SetErr(boContact.ErrInfo);
                    return false;
                }
                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.DelImContact: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Deletes only the group row for this user and name. Contact rows whose grpName holds the
        /// same name are not changed here.
        /// </summary>
        public bool DelImContactGrp(int userId, string grpName)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                BOTable boGrp = SubTable("ES_ImContactGrp");
                boGrp.ClearValuesAndFilter();
                boGrp.SetFilter("UserId", userId);
                boGrp.SetFilter("grpName", grpName);
                if (!boGrp.Delete(true, 0, -1))
                {
                    SetErr(boGrp.ErrInfo);
                    return false;
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.DelImContactGrp: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Moves the contacts listed in the comma-separated contactIds into group newGrp with a
        /// single update. The rows are loaded first, and the update is written only when every
        /// listed id is an existing contact of the user.
        /// </summary>
        public bool UpdateContactGrp(int userId, string contactIds, string newGrp)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                BOTable boContact = SubTable("ES_ImUserContact");
                boContact.SetFilter("UserId", userId);
                boContact.SetFilterIn("contactId", contactIds);
                if (!boContact.GetList(false))
                    ThrowError(boContact.ErrDescription);

                // Both early exits return false without SetErr. For example, "3,4,7" where only 3
                // and 7 are contacts loads 2 records against 3 ids and returns false, and nothing
                // is written.
                if (boContact.RecordNum == 0)
                    return false;
                string[] idArray = contactIds.Split(',');
                if (boContact.RecordNum != idArray.Length)
                    return false;
                for (int I = 0; I < boContact.RecordNum; I++)
                {
                    boContact.SetFldValue("contactId", int.Parse(idArray[I]), int.Parse(idArray[I]), I);
                    boContact.SetFldValue("grpName", newGrp, I);
                }

                // UserId,contactId identify each row, and grpName is the only column written.
                if (!boContact.Update2DB(-1, "UserId,contactId", "grpName"))
                {
                    SetErr(boContact.ErrInfo);
                    return false;
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.UpdateContactGrp: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Inserts one group row for the user. On failure both the error number and the description
        /// from the table are kept.
        /// </summary>
        public bool AddContactGrp(int userId, string grpName)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                BOTable boGrp = SubTable("ES_ImContactGrp");
                boGrp.SetFldValue("UserId", userId);
                boGrp.SetFldValue("grpName", grpName);
                if (!boGrp.Add2DB(-1, "UserId,grpName"))
                {
                    // Unlike the delete methods, this keeps the numeric error code as well as the
                    // text.
                    SetErr(boGrp.ErrNumber, boGrp.ErrDescription);
                    return false;
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.AddContactGrp: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Buffers one row per contact at index I, then inserts them all with one Add2DB call. Only
        /// the direction given by each item is added. No reverse row is created here, although
        /// DelImContact deletes both directions.
        /// </summary>
        public bool AddImContact(ImUserContacts contacts)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                BOTable boContact = SubTable("ES_ImUserContact");
                for (int I = 0; I < contacts.Count; I++)
                {
                    boContact.SetFldValue("UserId", contacts.Item(I).UserId, I);
                    boContact.SetFldValue("contactId", contacts.Item(I).ContactId, I);
                    boContact.SetFldValue("alias", contacts.Item(I).Alias, I);
                }

                if (!boContact.Add2DB())
                {
                    SetErr(boContact.ErrNumber, boContact.ErrDescription);
                    return false;
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in User.AddImContact: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Turns a comma-separated list of user names into a comma-separated list of UserIds. Empty
        /// input returns "" and a failed query returns null, so callers need to tell these two
        /// cases apart. Names with no matching user are left out, and the ids follow the order of
        /// the result set.
        /// </summary>
        public string GetUserIds(string userNames)
        {
            if (string.IsNullOrEmpty(userNames))
                return "";
            ClearValuesAndFilter();
            string[] userNameArray = userNames.Split(',');
            // The first name opens an "in" filter, and each later name is appended to that same
            // filter. For example, "ann,bob" becomes UserName in (ann, bob).
            MainTable.SetFilter("UserName", userNameArray[0], "in");
            for (int i = 1; i < userNameArray.Length; i++)
            {
                MainTable.AddValue2Filter("UserName", userNameArray[i]);
            }

            if (!MainTable.GetList(true, "UserId"))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            string userIds = "";
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                // f_appItemToList appends each id to userIds by reference, building the
                // comma-separated result.
                Pubfunc.f_appItemToList(MainTable.GetFldValue<int>("UserId", j).ToString(), ref userIds);
            }

            return userIds;
        }

        /// <summary>
        /// Returns additional properties per user, keyed by UserId. It yields null for an empty id
        /// list and an empty dictionary when the settings name no property columns. Ids are queried
        /// in batches of at most 2000, and the records are turned into entries only after all
        /// batches have run.
        /// </summary>
        public Dictionary<int, CESType_UserAddProp> GetUsersAddProp(string userIds, ESAddPropSettings settings)
        {
            string addPropNames = "";
            // Called before the empty-input check, so the property table and addPropNames are
            // prepared even when null is returned.
            BOTable boUser = GetAddPropTable(settings, ref addPropNames);
            if (string.IsNullOrEmpty(userIds))
                return null;
            string[] userIdArray = userIds.Split(',');
            int userIdsCount = 0;
            for (int i = 0; i < userIdArray.Length; i++)
            {
                if (userIdsCount == 0)
                {
                    boUser.SetFilter("UserId", userIdArray[i]);
                }
                else
                {
                    boUser.AddValue2Filter("UserId", userIdArray[i]);
                }

                userIdsCount++;
                // Runs a query each time 2000 ids have been added, and once more at the last id.
                // For example, 4500 ids query after the 2000th, the 4000th and the 4500th id, the
                // last batch holding 500 ids.
                if (userIdsCount == 2000 || i == userIdArray.Length - 1)
                {
                    if (!boUser.GetList(false, "", "", true))
                    {
                        ThrowError(boUser.ErrInfo);
                    }

                    userIdsCount = 0;
                    // Clearing the filter makes the next batch start again with SetFilter instead
                    // of AddValue2Filter.
                    boUser.ClearFilter();
                }
            }

            var rt = new Dictionary<int, CESType_UserAddProp>();
            if (string.IsNullOrEmpty(addPropNames))
                return rt;
            string[] propNameArray = addPropNames.Split(',');
            ESCasePic casePic = new ESCasePic();
            casePic.Connect(st);
            for (int j = 0; j < boUser.RecordNum; j++)
            {
                CESType_UserAddProp addProp = new CESType_UserAddProp();
                addProp.UserId = boUser.GetFldValue<int>("UserId", j);
                for (int k = 0; k < propNameArray.Length; k++)
                {
                    // The updtime column is left out of the returned property list.
                    if (propNameArray[k].ToLower() == "updtime")
                        continue;
                    ESAddPropSetting setting = settings.FindByRealName(propNameArray[k]);
                    // Entries are keyed by the setting's Name, while values are read by the real
                    // column name. Picture-type values that are not empty are passed through
                    // casePic.GetPicFile. Other types are stored as the raw field value.
                    if (setting.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        string id_picPath = boUser.GetFldValue<string>(propNameArray[k], j);
                        if (!string.IsNullOrEmpty(id_picPath))
                            id_picPath = casePic.GetPicFile(id_picPath);
                        addProp.List.Add(setting.Name, id_picPath);
                    }
                    else
                        addProp.List.Add(setting.Name, boUser.GetFldValue<object>(propNameArray[k], j));
                }

                rt.Add(addProp.UserId, addProp);
            }

            return rt;
        }

        /// <summary>
        /// Sets AccState to userState for every id in the comma-separated list, using one Update2DB
        /// keyed by UserId. An empty list returns true without writing. The transaction is already
        /// open at that point and is closed by EndTrans in finally.
        /// </summary>
        public bool UpdateUserState(string userIds, CESEnum_UserState userState)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                ClearValuesAndFilter();
                if (string.IsNullOrEmpty(userIds))
                    return true;
                string[] userIdArray = userIds.Split(',');
                for (int i = 0; i < userIdArray.Length; i++)
                {
                    // Each id string from the list is used as the key value of row i.
                    MainTable.SetFldValue("UserId", userIdArray[i], userIdArray[i], i);
                    MainTable.SetFldValue("AccState", (int)userState, i);
                }

                if (!MainTable.Update2DB(-1, "UserId", "AccState"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        #region methods of global user

        /// <summary>
        /// Makes sure the user has an ES_UserAddProp row and an ES_UserBanner row. Both are
        /// inserted only when no ES_UserAddProp row exists for the id. This method commits on
        /// m_oDba directly instead of using BeginTrans and CommitTrans, and it reports errors
        /// through errMsg rather than SetErr.
        /// </summary>
        public bool SyncGlobalUser(ESUser user, ref string errMsg)
        {
            IESRecordset rs = null;
            try
            {
                cESParams a = new cESParams();
                a.SetInt(0, "UserId", user.Id);
                string sql = "select top 1 UserId from ES_UserAddProp where UserId=?";
                // PostgreSQL has no TOP clause, so LIMIT 1 is used there instead.
                if (m_oDba.DBMSType == DBMSTypes.dbmsPostgreSQL)
                    sql = "select UserId from ES_UserAddProp where UserId=? limit 1";
                rs = m_oDba.ExecQuery(sql, a);
                // A null recordset skips the inserts and still returns true.
                if (rs != null && rs.rowCount == 0)
                {
                    // The banner row gets BannerId 0. Only the add-prop row is checked, so its
                    // presence decides whether both rows are created.
                    m_oDba.ExecQuery("insert into ES_UserBanner (UserId, BannerId) values (?, 0)", a);
                    m_oDba.ExecQuery("insert into ES_UserAddProp (UserId) values (?)", a);
                    m_oDba.CommitTrans();
                }

                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }
        }

        /// <summary>
        /// Deletes the ES_User row and the ES_UserRegInfo row for userId in one transaction. Other
        /// tables keyed by UserId are not touched here.
        /// </summary>
        public bool DeleteGlobalUser(int userId)
        {
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                cESParams oPs = new cESParams();
                oPs.SetInt(0, "UserId", userId);
                m_oDba.DeleteTable("ES_User", oPs);
                m_oDba.DeleteTable("ES_UserRegInfo", oPs);

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Copies an ESUser into row index of the MainTable buffer. Booleans are stored as 1 or 0,
        /// and key fields (UserId, UserName, UserLogin) are passed in both value arguments. For new
        /// users it sets initial dates, and when withRegInfo is set it also fills the
        /// ES_UserRegInfo sub-row at the same index.
        /// </summary>
        private void _SetGlobalBO(ESUser x, bool withRegInfo = false, bool withMgr = false, int index = 0,
            bool isNew = false, bool withOption = false)
        {
            // ImId joins the login and the connected database name. For example, login jdoe on
            // database ESSystem gives jdoe@ESSystem.
            var imid = x.Login + "@" + m_oConnState.db;
            MainTable.SetFldValue("UserId", x.Id, x.Id, index);
            MainTable.SetFldValue("UType", x.UType, index);
            MainTable.SetFldValue("BuiltIn", x.BuiltIn ? 1 : 0, index);
            MainTable.SetFldValue("DeptId", x.DeptId, index);
            MainTable.SetFldValue("FirstName", x.FirstName, index);
            MainTable.SetFldValue("LastName", x.LastName, index);
            MainTable.SetFldValue("UserName", x.Name, x.Name, index);
            MainTable.SetFldValue("DispName", x.DispName, index);
            MainTable.SetFldValue("UserLogin", x.Login, x.Login, index);
            MainTable.SetFldValue("UserPwd", x.PwdInDB, index);
            MainTable.SetFldValue("PwdType", x.PwdType, index);
            MainTable.SetFldValue("P2", x.PwdMd5SM4, index);
            MainTable.SetFldValue("MobilePhone", x.MobilePhone, index);
            MainTable.SetFldValue("Email", x.Email, index);
            MainTable.SetFldValue("AccState", x.AccState, index);
            MainTable.SetFldValue("RegState", x.RegState, index);
            MainTable.SetFldValue("Domain", x.Domain, index);
            MainTable.SetFldValue("LdDn", x.LdDn, index);
            MainTable.SetFldValue("IpList", x.IpList, index);
            MainTable.SetFldValue("MacList", x.MacList, index);
            MainTable.SetFldValue("SynLogin", x.SynLogin ? 1 : 0, index);
            MainTable.SetFldValue("ExitOnNewLogin", x.ExitOnNewLogin ? 1 : 0, index);
            MainTable.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, index);
            MainTable.SetFldValue("OCompany", x.OuterInfo.Company, index);
            MainTable.SetFldValue("OAddress", x.OuterInfo.Address, index);
            MainTable.SetFldValue("OZipcode", x.OuterInfo.Zipcode, index);
            MainTable.SetFldValue("OTelephone", x.OuterInfo.Telephone, index);
            MainTable.SetFldValue("PwdNoChange", x.PwdNoChange ? 1 : 0, index);
            MainTable.SetFldValue("UseOtpAuth", x.UseOtpAuth ? 1 : 0, index);
            MainTable.SetFldValue("OtpTokenId", x.OtpTokenId, index);
            MainTable.SetFldValue("NoAgent", x.NoAgent ? 1 : 0, index);
            MainTable.SetFldValue("ImId", imid, index);
            MainTable.SetFldValue("RoleNames", x.RoleNames, index);
            MainTable.SetFldValue("LoginCheckType", _GetValidType(x), index);
            MainTable.SetFldValue("SmsVerify", x.SmsVerify ? 1 : 0, index);
            MainTable.SetFldValue("SmsVCode", x.SmsVCode, index);
            MainTable.SetFldValue("EmailVerify", x.EmailVerify ? 1 : 0, index);
            MainTable.SetFldValue("EmailVCode", x.EmailVCode, index);
            MainTable.SetFldValue("WxAccount", x.WxAccount, index);
            MainTable.SetFldValue("OrdNum", x.OrdNum, index);
            MainTable.SetFldValue("WxUserId", x.WxUserId, index);
            MainTable.SetFldValue("DingUserId", x.DingUserId, index);
            MainTable.SetFldValue("FsUserId", x.FsUserId, index);
            MainTable.SetFldValue("OpenId", x.OpenId, index);
            MainTable.SetFldValue("LinkId", x.LinkId, index);
            MainTable.SetFldValue("MailAccount", x.MailAccount, index);
            MainTable.SetFldValue("MailAccountPwd", x.MailAccountPwd, index);
            // The access token is kept only while AccState is 0. Any other state writes an empty
            // token.
            if (x.AccState == 0)
                MainTable.SetFldValue("AccessToken", x.AccessToken, index);
            else
                MainTable.SetFldValue("AccessToken", "", index);
            if (isNew)
            {
                // Unset dates of new users are written as database NULL through the isNull value
                // state. PwdDate is set to the current time.
                MainTable.SetFldValue("LockDate", null, index, false, null, Enum_FldValueState.isNull);
                MainTable.SetFldValue("SmsVCodeTime", null, index, false, null, Enum_FldValueState.isNull);
                MainTable.SetFldValue("LstLoginTime", null, index, false, null, Enum_FldValueState.isNull);
                MainTable.SetFldValueCurrentTime("PwdDate", index);
                if (withRegInfo)
                {
                    BOTable bo = SubTable("ES_UserRegInfo");
                    bo.SetFldValue("UserId", x.Id, x.Id, index);
                    bo.SetFldValue("RegState", x.RegState, index);
                    bo.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, index);
                    // With plainText, the text from dbFuncSpec goes into the statement as-is, so
                    // RegTime takes the database server's system time.
                    bo.SetFldValue("RegTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null,
                        Enum_FldValueState.plainText);
                    bo.SetFldValue("UserName", x.Name, index);
                    bo.SetFldValue("UserLogin", x.Login, index);
                    bo.SetFldValue("UserPwd", x.PwdInDB, index);
                    bo.SetFldValue("PwdType", x.PwdType, index);
                    bo.SetFldValue("P2", x.PwdMd5SM4, index);
                    bo.SetFldValue("DeptName", x.DeptName, index);
                    bo.SetFldValue("MobilePhone", x.MobilePhone, index);
                    bo.SetFldValue("Email", x.Email, index);
                    bo.SetFldValue("UserDesc", x.UserDesc, index);
                }
            }
            else
            {
                MainTable.SetFldValue("PwdDate", x.PwdDate, index);
                // 30 December 1899 serves as the "no date" marker and is written as NULL instead
                // of that date. The same rule is applied to SmsVCodeTime and LockDate.
                if (x.LstLoginTime == new DateTime(1899, 12, 30))
                    MainTable.SetFldValue("LstLoginTime", null, 0, false, null, Enum_FldValueState.isNull);
                else
                    MainTable.SetFldValue("LstLoginTime", x.LstLoginTime, index);
                if (x.SmsVCodeTime == new DateTime(1899, 12, 30))
                    MainTable.SetFldValue("SmsVCodeTime", null, 0, false, null, Enum_FldValueState.isNull);
                else
                    MainTable.SetFldValue("SmsVCodeTime", x.SmsVCodeTime, index);
                if (x.LockDate == new DateTime(1899, 12, 30))
                    MainTable.SetFldValue("LockDate", null, 0, false, null, Enum_FldValueState.isNull);
                else
                    MainTable.SetFldValue("LockDate", x.LockDate, index);
            }
        }

        /// <summary>
        /// Changes the password only after the old one verifies; otherwise error 1129 is set and
        /// nothing is written. Only the password columns are updated, together with PwdDate (the
        /// database system time) and an emptied AccessToken. The transaction begins only after
        /// verification succeeds.
        /// </summary>
        public bool ChgGlobalUserPwd(ESUser x, string oldPwd, string newPwd)
        {
            bool needCommit = false;
            try
            {
                ClearValues();
                if (!x.VerifyPwd(oldPwd))
                {
                    SetErr(1129);
                    return false;
                }

                // This changes the in-memory user before the database write, so x already holds
                // the new password even if the update fails. PwdInDB, PwdType and PwdMd5SM4 are
                // read after this assignment.
                x.Pwd = newPwd;
                MainTable.ClearValues();
                MainTable.SetFldValue("UserId", x.Id, x.Id, 0);
                MainTable.SetFldValue("UserPwd", x.PwdInDB);
                MainTable.SetFldValue("PwdType", x.PwdType);
                MainTable.SetFldValue("P2", x.PwdMd5SM4);
                MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null,
                    Enum_FldValueState.plainText);
                MainTable.SetFldValue("AccessToken", "");
                BeginTrans(ref needCommit);
                // An empty key list together with the UserId set on row 0 is used to find the row,
                // and the columns to write are listed explicitly.
                if (!MainTable.Update2DB(-1, "", "UserPwd,PwdType,P2,PwdDate,AccessToken"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                SetErr("Error in ESUserRepo.ChgGlobalUserPwd: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Inserts or updates a global user and its optional registration row, writes a log entry,
        /// and syncs the user to apps, all inside one transaction. A dba passed by the caller is
        /// joined first so the work runs in that transaction. A user counts as new when Id is 0 or
        /// it does not exist in the database.
        /// </summary>
        public bool SaveGlobalUser(ref ESUser x, IDBAccessor dba = null, bool synchronousUser = true,
            bool withRegInfo = false)
        {
            if (dba != null)
                JoinTrans(dba);
            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);
                // The password check gets 0 as the id for a new user, and the user's own id
                // otherwise.
                if (x.PwdBeenSet && !_CheckPwd(x.PwdOrigen, (x.Id == 0 || !x.ExistsInDB) ? 0 : x.Id))
                    return false;
                bool isNew = x.Id == 0 || !x.ExistsInDB;
                int sysId = 0;
                if (isNew)
                {
                    // Only a user with Id 0 draws a new system id, which becomes Id and LinkId. A
                    // new user with a preset Id keeps it and gets OrdNum 0, because sysId stays 0.
                    if (x.Id == 0)
                    {
                        sysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId);
                        x.Id = sysId;
                        x.LinkId = sysId;
                    }

                    x.OrdNum = sysId;
                    if (x.DeptId == 0)
                        x.DeptId = _GetDefaultDeptId(x.IsOuter);
                    // New users get WxUserId, DingUserId and FsUserId defaulted to their login.
                    x.WxUserId = x.Login;
                    x.DingUserId = x.Login;
                    x.FsUserId = x.Login;
                }

                // The repo keeps a reference to x in m_oPureObj before its buffer is refilled.
                m_oPureObj = x;
                ClearValues();
                _SetGlobalBO(x, withRegInfo, false, 0, isNew);
                bool b = false;
                if (isNew)
                {
                    b = MainTable.Add2DB();
                    if (withRegInfo)
                        b = b && SubTable("ES_UserRegInfo").Add2DB();
                    // On the insert path the log entry is written before b is checked. On the
                    // update path it is written only after the update succeeded.
                    ESSysLogRepo sysLogRepo = new ESSysLogRepo();
                    sysLogRepo.Connect(st);
                    sysLogRepo.Add(new ESLogItem(GetErrMsg(1103), GetErrMsg(1137, x.Name), CESEnum_AppNo.AdminConsole,
                        CESEnum_LogType.UserOperation));
                    if (!b)
                        return false;
                }
                else
                {
                    b = MainTable.Update2DB(-1, "", "");
                    if (withRegInfo)
                        b = b && SubTable("ES_UserRegInfo").Add2DB();
                    if (!b)
                        return false;
                    ESSysLogRepo sysLogRepo = new ESSysLogRepo();
                    sysLogRepo.Connect(st);
                    sysLogRepo.Add(new ESLogItem(GetErrMsg(1103), GetErrMsg(1137, x.Name), CESEnum_AppNo.AdminConsole,
                        CESEnum_LogType.UserOperation));
                }

                if (synchronousUser)
                    SynchronousUserWhenAddUpdate(x, isNew);
                b = CommitTrans(ref needCommit);
                // AfterSave_ runs only when the commit succeeded.
                if (b)
                    x.AfterSave_();

                // A mail account is requested only after a successful main commit, for new active users who
                // have none; if the request fails the method returns false although the user is
                // already saved.
                if (isNew && b && string.IsNullOrEmpty(x.MailAccount) && x.AccState == 0 && NeedRequestMailAccount())
                {
                    string mailAct = "", mailPwd = "";
                    if (RequestMailAccount(x.Id, ref mailAct, ref mailPwd))
                    {
                        // The buffer still holds row 0 from _SetGlobalBO, so only the two mail
                        // columns are changed before the second update. x is changed only after
                        // that update commits.
                        MainTable.SetFldValue("MailAccount", mailAct);
                        MainTable.SetFldValue("MailAccountPwd", mailPwd);
                        BeginTrans(ref needCommit);
                        if (!MainTable.Update2DB())
                        {
                            SetErr(MainTable.ErrInfo);
                            return false;
                        }
                        if (!CommitTrans(ref needCommit))
                            return false;
                        x.MailAccount = mailAct;
                        x.MailAccountPwd = mailPwd;
                    }
                    else
                        return false;
                }

                return b;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                SetErr("Error in ESUserRepo.Save: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        /// <summary>
        /// Splits the incoming users by Id: Id 0 means a new user, otherwise an existing one. New
        /// users get consecutive ids from one block reserved before the transaction begins. All new
        /// rows go in one Add2DB and all edited rows in one Update2DB. Only the new users are then
        /// synced to their apps, in the same transaction.
        /// </summary>
        public bool ImportGlobalUsers(ESUsers us)
        {
            ESUsers addUsers = new ESUsers();
            ESUsers editUsers = new ESUsers();
            foreach (ESUser u in us)
            {
                if (u.Id == 0)
                    addUsers.Add(u.Name, u);
                else
                    editUsers.Add(u.Name, u, u.Id);
            }

            int sysId = 0;
            sysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId, addUsers.Count);
            for (int i = 0; i < addUsers.Count; i++)
            {
                // The block starts at sysId. For example, 3 new users and sysId 100 give ids 100,
                // 101 and 102, which are also used for OrdNum, AddProp.UserId and LinkId.
                addUsers.Item(i).Id = sysId + i;
                addUsers.Item(i).OrdNum = sysId + i;
                addUsers.Item(i).AddProp.UserId = sysId + i;
                addUsers.Item(i).LinkId = sysId + i;
            }

            bool needCommit = false;
            try
            {
                BeginTrans(ref needCommit);

                ClearValuesAndFilter();
                for (int I = 0; I < addUsers.Count; I++)
                {
                    _SetBO(addUsers.Item(I), false, false, I, true);
                }

                // The insert is skipped when there are no new users, so an empty buffer is never
                // written.
                if (addUsers.Count > 0)
                    if (!MainTable.Add2DB())
                        return false;
                // Values are cleared so the edited users fill the buffer from index 0 with no
                // leftover new-user rows.
                ClearValues();
                for (int I = 0; I < editUsers.Count; I++)
                {
                    _SetBO(editUsers.Item(I), false, false, I);
                }

                if (editUsers.Count > 0)
                    if (!MainTable.Update2DB())
                        return false;

                for (int i = 0; i < addUsers.Count; i++)
                {
                    SyncGlobalUserToApp(addUsers.Item(i), addUsers.Item(i).DeptId, false);
                }

                return CommitTrans(ref needCommit);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESUser.ImportGlobalUsers: " + ex.Message);
                return false;
            }
            finally { EndTrans(needCommit); }
        }

        #endregion

        #region methods of userInApps

        /// <summary>
        /// Lists name, login, phone and email of users in this database and in every application
        /// database, using one UNION query. The db..ES_User form refers to ES_User in each app's
        /// database. UNION drops identical rows, so a user with the same four values in several
        /// databases appears once. Only these four fields are filled on each ESUser.
        /// </summary>
        public List<ESUser> GetAllUsersInApps()
        {
            IESRecordset rs = null;
            List<ESUser> usrs = new List<ESUser>();
            try
            {
                string sql = "select UserName, UserLogin, MobilePhone, Email from ES_User";
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(m_oConnState, "ESSystem");
                var apps = appRepo.GetAll();
                foreach (var app in apps)
                {
                    sql += $" union select UserName, UserLogin, MobilePhone, Email from {app.Db}..ES_User";
                }

                rs = m_oDba.ExecQuery(sql);
                while (!rs.eof)
                {
                    usrs.Add(new ESUser()
                    {
                        Name = rs.get_fieldsText("UserName"),
                        Login = rs.get_fieldsText("UserLogin"),
                        MobilePhone = rs.get_fieldsText("MobilePhone"),
                        Email = rs.get_fieldsText("Email"),
                    });
                    rs.MoveNext();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are passed on to the caller. The finally block still closes the
                // recordset.
                throw ex;
            }
            finally
            {
                if (rs != null)
                    rs.Close();
            }

            return usrs;
        }

        #endregion

        /// <summary>
        /// Clears the LinkId link to this user in every application database whose assigned
        /// departments include any department on the user's department path. Users in the app
        /// databases are unlinked by setting LinkId to 0, not deleted.
        /// </summary>
        public void SyncGlobalUserDel(ESUser m_oUser)
        {
            ESDeptRepo deptRepo = new ESDeptRepo();
            deptRepo.Connect(st, "ESSystem");
            ESDept dept = deptRepo.GetOne(m_oUser.DeptId);
            ESApplicationRepo appRepo = new ESApplicationRepo();
            appRepo.Connect(st, "ESSystem");
            List<cESApplication> apps = new List<cESApplication>();
                foreach (var app in appRepo.GetAll())
                {
                    var appDepts = deptRepo.GetDeptAppList(app.AppId);
                    foreach (var deptId in appDepts)
                    {
                        // The path is split into department ids. For example, ".1.4.9." becomes 1,
                        // 4 and 9, so an app assigned department 4 matches. An app is added once
                        // for each matching department, so it can be processed more than once.
                        if (dept.Path.Trim('.').Split('.').Contains(deptId.ToString()))
                        {
                            apps.Add(app);
                        }
                    }
                }
            foreach (var app in apps)
            {
                // This reconnects the repo itself to the app database, so after the loop the repo
                // stays connected to the last app's database.
                Connect(st, app.Db);
                IDBAccessor dba = DBHelper.CreateDba(st);
                cESParams ps = new cESParams();
                ps.SetInt(0, "LinkId", m_oUser.LinkId);
                string sql = "update ES_User set LinkId = 0 where LinkId = ?";
                // Every row whose LinkId equals the user's LinkId gets 0, and each app database's
                // change is committed on its own.
                dba.ExecSql(ref sql, ps, "", false);
                dba.CommitTrans();
            }
        }
    }
