/*
 * Persists and reads user records. Save checks the password, fills defaults for new users, writes
 * the main row and the chosen sub-tables in one transaction, logs the action, optionally syncs the
 * user elsewhere, and may then request a mail account over HTTP. Delete and Delete_n remove users,
 * skip those RestrictDeleteKeys reports, and strip the removed ids from SpecifiedUser rows in
 * ES_WftAuthScope. The GetOne overloads set a filter on the shared MainTable and then build an
 * ESUser from it, so every call first clears the filter and values left by earlier calls on the
 * same instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using ES.Data;
using CLDBCommon;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Data;

    #region tables with children(directories) out of Es database
    //User

    //BO_------------------------------------------------
    public partial class ESUserRepo
    {

        /// <summary>
        /// Global UI defaults. They are loaded on first use by _GetBO_InitOptionWithGlobalSetting
        /// and then reused for the life of this repo instance, so later changes to the home
        /// settings are not seen until a new repo is created.
        /// </summary>
        ESHome m_oHomeInfo = null;
        /// <summary>
        /// 设置配置信息为系统默认信息
        /// </summary>
        /// <param name="x"></param>
        private void _GetBO_InitOptionWithGlobalSetting(ref ESUser x)
        {
            if (m_oHomeInfo == null)
            {
                ESHomeRepo repo = new ESHomeRepo();
                repo.Connect(m_oConnState, "", "");
                m_oHomeInfo = repo.GetOne(true, false);

            }

            // Copies the global UI defaults onto the user's options one field at a time. Options
            // that are not listed here keep whatever value x already had.
            x.Options.TodoOrd = m_oHomeInfo.UiOption.TodoOrd;
            x.Options.TodoOrderBy = m_oHomeInfo.UiOption.TodoOrderBy;
            x.Options.MultiPage = m_oHomeInfo.UiOption.MultiPage;
            x.Options.PageSize = m_oHomeInfo.UiOption.PageSize;
            x.Options.ShowDoneWi = m_oHomeInfo.UiOption.ShowDoneWi;
            x.Options.WiDateUnit = m_oHomeInfo.UiOption.WiDateUnit;
            x.Options.WiDateNum = m_oHomeInfo.UiOption.WiDateNum;
            x.Options.ShowRecentUse = m_oHomeInfo.UiOption.ShowRecentUse;
            x.Options.RecentUseNum = m_oHomeInfo.UiOption.RecentUseNum;
            // The stored value is an integer flag, so only 1 becomes true. Both 0 and any other
            // number become false.
            x.Options.ShowOffLineFillIn = m_oHomeInfo.UiOption.ShowOffLineFillIn == 1 ? true : false;
            x.Options.MbFirstPage = m_oHomeInfo.UiOption.MbFirstPage;
            x.Options.UseDateObj = m_oHomeInfo.UiOption.UseDateObj;
            x.Options.UseTreeObj = m_oHomeInfo.UiOption.UseTreeObj;
            x.Options.UsePicObj = m_oHomeInfo.UiOption.UsePicObj;
            x.Options.CloseBookAutoRefresh = m_oHomeInfo.UiOption.CloseBookAutoRefresh;
            x.Options.DftBanner = m_oHomeInfo.UiOption.DftBanner;
            x.Options.DftRtId = m_oHomeInfo.UiOption.DftRtId;
        }
        /// <summary>
        /// Appends one ES_UserRole row per role after the rows already in the table. Because
        /// indexes start at the old RecordNum, rows that were already loaded are kept rather than
        /// overwritten.
        /// </summary>
        private void _SetBO_UserRole(ESUser x)
        {
            BOTable tb_ur = SubTable("ES_UserRole");
            BOTable tb_dept = SubTable("ES_UserRole_Dept");
            int iUrNewIdx = tb_ur.RecordNum;
            ESUserRole role = null;
            for (int i = 0; i < x.Roles.Count; i++)
            {
                role = x.Roles.Item(i);
                tb_ur.SetFldValue("UserId", x.Id, iUrNewIdx + i);
                tb_ur.SetFldValue("RoleId", role.RoleId.ToString(), iUrNewIdx + i);
                tb_ur.SetFldValue("DeptScope", role.DeptScope, iUrNewIdx + i);
                tb_ur.SetFldValue("DeptIds", role.DeptIds, iUrNewIdx + i);
                // Per-department rows are written only for the InSomeDepts_User scope with a
                // non-empty list. For any other scope, only the DeptIds text is stored, on the
                // role row.
                if (role.DeptScope == (int)CESEnum_RoleDeptScope.InSomeDepts_User && !string.IsNullOrEmpty(role.DeptIds))
                {
                    // Empty entries are dropped by the split, and entries that are not numbers are
                    // skipped by TryParse. For example, "3,,x,8" gives rows for departments 3 and
                    // 8 only.
                    string[] deptIds = role.DeptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int deptId;
                    foreach (string item in deptIds)
                    {
                        if (Int32.TryParse(item, out deptId))
                        {
                            int iNew = tb_dept.AddNewRecord();
                            tb_dept.SetFldValue("UserId", x.Id, iNew);
                            tb_dept.SetFldValue("RoleId", role.RoleId, iNew);
                            tb_dept.SetFldValue("DeptScope", role.DeptScope, iNew);
                            tb_dept.SetFldValue("DeptId", deptId, iNew);
                        }

                    }

                }
            }
        }
        /// <summary>
        /// Replaces the ES_NewRepBar rows with one row per id in rtIds. When id is 0, the user id
        /// comes from the main table. When id is nonzero and differs from the loaded user, the repo
        /// values are cleared first.
        /// </summary>
        private void _SetBO_ShortCut(string rtIds, int id = 0)
        {
            int userId = id;
            int userId1 = id;
            if (userId != 0)
            {
                int oldId = (int)GetMainFldValue<int>("UserId");
                if (MainTable.RecordNum == 0 || MainTable.GetFldValue<int>("UserId") != userId)
                {
                    ClearValues();
                    MainTable.SetFldValue("UserId", userId, userId1);
                }

            }
            else
            {
                // With no explicit id, both user-id values are read from the main table. userId1
                // is read with the extra true argument, and both values go to SetFldValue in the
                // loop below.
                userId = MainTable.GetFldValue<int>("UserId");
                userId1 = MainTable.GetFldValue<int>("UserId", 0, true);

            }
            BOTable tb_ur = SubTable("ES_NewRepBar");
            // The sub-table is cleared first, so the row list exactly matches rtIds. An empty
            // rtIds still splits into one empty string and so writes one row with an empty RtId.
            tb_ur.ClearValues();
            string[] rtlist = rtIds.Split(',');
            for (int i = 0; i < rtlist.Length; i++)
            {
                tb_ur.SetFldValue("RtId", rtlist[i], i);
                tb_ur.SetFldValue("UserId", userId, userId1, i);
            }
        }
        /// <summary>
        /// Writes every option field into row index of ES_UserOption. Booleans are stored as 1 or
        /// 0. When id is 0, the owner id is taken from the main table, as in _SetBO_ShortCut.
        /// </summary>
        private void _SetBO_Option(CESType_UserOption x, int id = 0, int index = 0)
        {
            int userId = id;
            int userId1 = id;
            if (userId == 0)
            {
                userId = MainTable.GetFldValue<int>("UserId");
                userId1 = MainTable.GetFldValue<int>("UserId", 0, true);
            }


            BOTable tb_opt = SubTable("ES_UserOption");
            tb_opt.SetFldValue("UserId", userId, userId1, index);
            tb_opt.SetFldValue("DftRtId", x.DftRtId, index);
            tb_opt.SetFldValue("DftWin", x.DftWin, index);
            tb_opt.SetFldValue("MoveDirect", x.MoveDirect, index);
            tb_opt.SetFldValue("UseDateObj", x.UseDateObj ? 1 : 0, index);
            tb_opt.SetFldValue("UseTreeObj", x.UseTreeObj ? 1 : 0, index);
            tb_opt.SetFldValue("UsePicObj", x.UsePicObj ? 1 : 0, index);
            tb_opt.SetFldValue("TimeOnWork", x.TimeOnWork ? 1 : 0, index);
            tb_opt.SetFldValue("TimeOnReport", x.TimeOnReport ? 1 : 0, index);
            tb_opt.SetFldValue("ShowField", x.ShowField, index);
            tb_opt.SetFldValue("QryAutoFill", x.QryAutoFill ? 1 : 0, index);
            tb_opt.SetFldValue("WaQuicken", x.WaQuicken ? 1 : 0, index);
            // ShowDoneWi is cast to int for storage. The other enum-like fields are written as
            // they are.
            tb_opt.SetFldValue("ShowDoneWi", (int)x.ShowDoneWi, index);
            tb_opt.SetFldValue("WiDateUnit", x.WiDateUnit, index);
            tb_opt.SetFldValue("WiDateNum", x.WiDateNum, index);
            tb_opt.SetFldValue("MultiPage", x.MultiPage ? 1 : 0, index);
            tb_opt.SetFldValue("PageSize", x.PageSize, index);
            tb_opt.SetFldValue("DftBanner", x.DftBanner, index);
            tb_opt.SetFldValue("DisplayHomePage", x.DisplayHomePage ? 1 : 0, index);
            tb_opt.SetFldValue("DisplayTitleBar", x.DisplayTitleBar ? 1 : 0, index);
            tb_opt.SetFldValue("PrimaryTitle", x.PrimaryTitle, index);
            tb_opt.SetFldValue("PrimaryContentType", x.PrimaryContentType, index);
            tb_opt.SetFldValue("PrimaryContent", x.PrimaryContent, index);
            tb_opt.SetFldValue("DisplayAssistant", x.DisplayAssistant ? 1 : 0, index);
            tb_opt.SetFldValue("AssistantTitle", x.AssistantTitle, index);
            tb_opt.SetFldValue("AssistantContentType", x.AssistantContentType, index);
            tb_opt.SetFldValue("AssistantContent", x.AssistantContent, index);
            tb_opt.SetFldValue("TodoOrderBy", x.TodoOrderBy, index);
            tb_opt.SetFldValue("TodoOrd", x.TodoOrd, index);
            tb_opt.SetFldValue("DataOption", x.DataOption, index);
            tb_opt.SetFldValue("ShowSubDirFile", x.ShowSubDirFile ? 1 : 0, index);
            tb_opt.SetFldValue("ShowRecentUse", x.ShowRecentUse ? 1 : 0, index);
            tb_opt.SetFldValue("RecentUseNum", x.RecentUseNum, index);
            tb_opt.SetFldValue("ShowTodo", x.ShowTodo ? 1 : 0, index);
            tb_opt.SetFldValue("ShowDoing", x.ShowDoing ? 1 : 0, index);
            tb_opt.SetFldValue("ShowOffLineFillIn", x.ShowOffLineFillIn ? 1 : 0, index);
            tb_opt.SetFldValue("ShowQuickFillInWeb", x.ShowQuickFillInWeb ? 1 : 0, index);
            tb_opt.SetFldValue("MbFirstPage", x.MbFirstPage, index);
            tb_opt.SetFldValue("NoticeByMail", x.NoticeByMail, index);
            tb_opt.SetFldValue("NoticeBySm", x.NoticeBySm, index);
            tb_opt.SetFldValue("NoticeByIm", x.NoticeByIm, index);
            tb_opt.SetFldValue("GridStyle", x.GridStyle, index);
            tb_opt.SetFldValue("CloseBookAutoRefresh", x.CloseBookAutoRefresh ? 1 : 0, index);

        }

        /// <summary>
        /// Fills the business object from m_oPureObj, with registration info and manager data
        /// turned off.
        /// </summary>
        protected override void SetBO_()
        {
            _SetBO(m_oPureObj, false, false);
        }


        /// <summary>
        /// The user that SetBO_ writes. Save points this at the user being saved. Field
        /// initializers run before the constructor body, so this already holds an object when Init_
        /// runs.
        /// </summary>
        private ESUser m_oPureObj = new ESUser();

        /// <summary>
        /// example:new ESUser
        /// </summary>
        public ESUserRepo()
        {
            Init_();
        }

       /// <summary>
       /// Finds the id of a marker department. It uses "_out" for outer users and "_root"
       /// otherwise, except that the ESSystem database (matched case-insensitively) uses "_groot".
       /// It returns 0 when no such department exists.
       /// </summary>
       private int _GetDefaultDeptId(bool isOuter = false)
        {
            string restrictedDept = isOuter ? "_out" : "_root";

            // 系统库的Root使用特殊部门
            if (restrictedDept == "_root" && m_oDba.db.ToLower() == "essystem")
            {
                restrictedDept = "_groot";
            }

            ESDeptRepo repo = new ESDeptRepo();
            // The department lookup joins this repo's accessor, so it runs inside any transaction
            // already open here.
            repo.JoinTrans(m_oDba);
            ESDept bo = repo.GetOne(restrictedDept);
            if (bo == null)
            {
                return 0;
            }
            return bo.Id;
        }

        /// <summary>
        /// 在移动端用微信登录时，保存用户的openId供下次使用
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="openId"></param>
        /// <returns></returns>
        public bool SaveOpenId(string loginName, string openId)
        {
            // Updates only the OpenId column on every row whose UserLogin equals loginName.
            // Previous values and filters are cleared first, so nothing else on the repo is
            // written.
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFldValue("OpenId", openId);
            MainTable.SetFilter("UserLogin", loginName);

            if (!MainTable.UpdateByFilter("OpenId"))
            {
                // The table's error is copied onto the repo, so callers read it from this repo's
                // error state.
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as SaveOpenId, for the WxUserId column: it sets one value, filters by
        /// login, and updates only that column.
        /// </summary>
        public bool SaveWxUserId(string loginName, string WxUserId)
        {
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFldValue("WxUserId", WxUserId);
            MainTable.SetFilter("UserLogin", loginName);

            if (!MainTable.UpdateByFilter("WxUserId"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// update user's basic info
        /// </summary>
        /// <returns></returns>
        public bool Save(ref ESUser x, bool withMgr = false, bool withRegInfo = false, bool withRoles = false, IDBAccessor dba = null, ESAddPropSettings addPropSettings = null, bool synchronousUser = true)
        {
            // When a caller passes an accessor, the save joins that caller's transaction instead
            // of opening a separate one.
            if (dba != null)
            {
                JoinTrans(dba);
            }
            bool bFirstLevelTrans = false;
            try
            {
                // The flag set by BeginTrans is passed to CommitTrans and to EndTrans in the
                // finally block. This way every early return below still ends the transaction.
                BeginTrans(ref bFirstLevelTrans);
                // The password is checked before the repo is filled, because _CheckPwd loads the
                // existing user through GetOne, which clears this repo's values and filter. New
                // users, or users not yet in the database, pass id 0, so only the login rule is
                // applied and the password history is not checked.
                if (x.PwdBeenSet && (!_CheckPwd(x.PwdOrigen, (x.Id == 0 || (!x.ExistsInDB)) ? 0 : x.Id)))
                {
                    return false;
                }
                bool isNew = false;
                if (x.Id == 0 || (!x.ExistsInDB))
                {
                    isNew = true;
                    if (x.Id == 0)
                    {
                        // Only users without an id get a new system id. A preset Id with
                        // ExistsInDB false is inserted under that id.
                        x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId);
                    }
                    // New users sort in creation order, because OrdNum mirrors the new id. For
                    // example, a user given id 1057 gets OrdNum 1057.
                    x.OrdNum = x.Id;

                    // defaultDeptId --------------------------------                    
                    if (x.DeptId == 0)
                    {
                        // When no department was chosen, the marker department is used. If it is
                        // missing too, DeptId stays 0.
                        x.DeptId = _GetDefaultDeptId(x.IsOuter);
                    }

                    // wx、dingding、fs  userId
                    if (string.IsNullOrEmpty(x.WxUserId))
                    {
                        // Each empty external-platform user id defaults to the login name, so
                        // later lookups by those ids can find the user.
                        x.WxUserId = x.Login;
                    }
                    if (string.IsNullOrEmpty(x.DingUserId))
                    {
                        x.DingUserId = x.Login;
                    }
                    if (string.IsNullOrEmpty(x.FsUserId))
                    {
                        x.FsUserId = x.Login;
                    }

                    //文件扫描等外部接口默认为邮件及短信
                    x.Options.NoticeByMail = true;
                    // New users always start with mail, SM and IM notices turned on, whatever the
                    // caller set.
                    x.Options.NoticeBySm = true;
                    x.Options.NoticeByIm = true;

                }

                // SetBO_ writes m_oPureObj, so it has to refer to x before the main table is
                // cleared and filled.
                m_oPureObj = x;
                ClearValues();



                _SetBO(x, withRegInfo, withMgr, 0, isNew);

                bool blRes = false;
                if (addPropSettings != null)
                {
                    // Additional properties are saved before the main row. If they fail, the
                    // method returns before anything is added or updated.
                    blRes = SetAddProp(x.AddProp, x.Id, addPropSettings, isNew, dba);
                    if (blRes == false)
                    {
                        return false;
                    }
                }
                string strSubNames = "";
                if (isNew)
                {
                    // strSubNames lists, separated by commas, the sub-tables written along with
                    // the main row. New users can get registration info and role tables, but not
                    // ES_UserMgr.
                    strSubNames = withRegInfo ? "ES_UserRegInfo" : "";
                    if (withRoles)
                    {
                        Pubfunc.f_appItemToList("ES_UserRole", ref strSubNames, ",", false);
                    }
                    if (withRoles)
                    {
                        Pubfunc.f_appItemToList("ES_UserRole_Dept", ref strSubNames, ",", false);
                    }

                    // The add is logged before its result is checked, so a failed add still writes
                    // a log entry.
                    blRes = Add(false, strSubNames);
                    DBHelper.LogAction(new ESLogItem(GetErrMsg(1103),
                        GetErrMsg(1137, new string[] { x.Name }), CESEnum_AppNo.ExcelClient,
                        CESEnum_LogType.UserOperation), m_oDba, m_oConnState);

                    if (blRes == false)
                    {
                        return false;
                    }
                }
                else
                {
                    // On update, the list is built from the flags. For example, with withMgr and
                    // withRegInfo set it starts as "ES_UserMgr,ES_UserRegInfo", and the role
                    // tables are added when withRoles is set.
                    strSubNames = withMgr ? "ES_UserMgr" : "";
                    if (withRegInfo)
                    {
                        if (strSubNames != "")
                        {
                            strSubNames += ",";
                        }
                        strSubNames += "ES_UserRegInfo";
                    }
                    if (withRoles)
                    {
                        Pubfunc.f_appItemToList("ES_UserRole", ref strSubNames, ",", false);
                    }
                    if (withRoles)
                    {
                        Pubfunc.f_appItemToList("ES_UserRole_Dept", ref strSubNames, ",", false);
                    }
                    blRes = Update(false, strSubNames);
                    if (blRes == false)
                    {
                        return false;
                    }
                    // Updates in the ESSystem database are logged through a system-log repo
                    // connected with st. Other databases log through DBHelper on the current
                    // accessor. This comparison is case-sensitive.
                    if (m_oDba.db == "ESSystem")
                    {
                        ESSysLogRepo logRepo = new ESSysLogRepo();
                        logRepo.Connect(st, "", "");
                        logRepo.Add(new ESLogItem(GetErrMsg(1105),
                            GetErrMsg(1138, new string[] { x.Name }), CESEnum_AppNo.ExcelClient,
                            CESEnum_LogType.UserOperation));
                    }
                    else
                    {
                        DBHelper.LogAction(new ESLogItem(GetErrMsg(1105),
                            GetErrMsg(1138, new string[] { x.Name }), CESEnum_AppNo.ExcelClient,
                            CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                    }

                }
                if (synchronousUser)
                {
                    // Syncing runs before the commit, so it happens inside the same transaction as
                    // the save.
                    SynchronousUserWhenAddUpdate(x, isNew);
                }
                blRes = CommitTrans(ref bFirstLevelTrans);
                if (blRes)
                {
                    // AfterSave_ runs only when the commit succeeded.
                    x.AfterSave_();
                }

                //华为邮箱根据是否配置对应参数新建用户时自动发请求
                if (isNew && blRes && string.IsNullOrEmpty(x.MailAccount) && x.AccState == 0 && NeedRequestMailAccount())
                {
                    string acount = "";
                    string pwd = "";
                    if (RequestMailAccount(x.Id, ref acount, ref pwd))
                    {
                        MainTable.SetFldValue("MailAccount", acount);
                        MainTable.SetFldValue("MailAccountPwd", pwd);

                        // The new account and password are written to the main row in a separate
                        // transaction after the first one has committed.
                        BeginTrans(ref bFirstLevelTrans);
                        MainTable.Update2DB();
                        CommitTrans(ref bFirstLevelTrans);

                        x.MailAccount = acount;
                        x.MailAccountPwd = pwd;
                    }
                    else
                    {
                        return false;
                    }
                }

                return blRes;
            }
            catch (Exception ex)
            {
                // The exception is recorded first and then followed by a custom message, so both
                // the exception and the method context are available to the caller.
                SetErr(ex);
                SetErr("Error in ESUserRepo.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bFirstLevelTrans);
            }
        }


        //获取华为邮箱相关业务

        /// <summary>
        /// 根据配置文件确认用户新增后是否需发送请求到华为获取账户和密码
        /// </summary>
        /// <returns></returns>
        private bool NeedRequestMailAccount()
        {
            // Only checks whether the config file has content. Any non-empty result turns the
            // mail-account request on.
            string ini = ServerIni._GetIniFile("huaweiConfig.xml");
            return string.IsNullOrEmpty(ini) ? false : true;
        }

        /// <summary>
        /// 请求华为获取用户邮箱账号
        /// </summary>
        /// <returns></returns>
        private bool RequestMailAccount(int userId, ref string mailAccount, ref string mailPwd)
        {
            //---------获取华为授权信息------
            string opsKey = "YOUR_OPS_KEY";
            // The key is hashed and then appended after the timestamp in the signed string below.
            opsKey = Pubfunc.MD5_Str1(opsKey);
            string t = Pubfunc.GetTimeStamp();

            //-------生成要请求的相关信息-------------
            mailAccount = (m_oConnState.db + "_" + userId.ToString()).ToLower() + "@mail.example";
            byte[] rnd = new byte[8];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Eight random bytes become 16 hex characters once BitConverter's hyphens are
                // removed, and these are appended to the password prefix.
                rng.GetBytes(rnd);
            }
            mailPwd = "YOUR_PWD_PREFIX" + BitConverter.ToString(rnd).Replace("-", "");

            string loadStr = "action=createUser";
            loadStr += "&appid=" + "YOUR_APP_ID";
            loadStr += "&email=" + mailAccount;
            loadStr += "&time=" + t + opsKey;
            // The signature is the MD5 of the query-style string with the timestamp and hashed key
            // at its end. It goes in the URL's sign parameter.
            loadStr = Pubfunc.MD5_Str1(loadStr);

            string url = "https://www.cndnsapi.com/email/clientmanagement?action=createUser&appid=YOUR_APP_ID&sign=" + loadStr + "&time=" + t;
            string jsonStr = "{\"domain\":\"mail.example\",\"email\":\"" + mailAccount + "\",\"password\":\"" + mailPwd + "\",\"size\":\"0\"}";
            string errmsg = "";

            //-----------调用新建接口----------------
            CallMbOpenInterface(url, jsonStr, ref errmsg);
            // errmsg holds either the response body or an exception message. It is read as JSON,
            // and only a success value other than "true" counts as failure. An empty errmsg counts
            // as success.
            if (!string.IsNullOrEmpty(errmsg))
            {
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(errmsg);
                if (jo["success"].ToString() != "true")
                {
                    SetErr(jo["message"].ToString(), -1775, CESEnum_ErrType.Customed);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends json with the given method and content type application/json. It puts the response
        /// body, or the exception message, into errmsg. It returns true only when the response body
        /// is empty, so callers inspect errmsg rather than the return value.
        /// </summary>
        private static bool CallMbOpenInterface(string url, string json, ref string errmsg, string type = "post")
        {
            try
            {
                errmsg = "";

                Encoding encoding = Encoding.UTF8;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Accept = "text/html,application/xhtml+xml,application/json,*/*";
                request.ContentType = "application/json";
                // The method name is upper-cased, so the default "post" is sent as POST.
                request.Method = type.ToUpper().ToString();
                byte[] buffer = encoding.GetBytes(json);
                // ContentLength is set from the UTF-8 byte count, not the character count, so
                // multi-byte characters are sized correctly.
                request.ContentLength = buffer.Length;
                request.GetRequestStream().Write(buffer, 0, buffer.Length);
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    errmsg = sr.ReadToEnd();
                }

                return string.IsNullOrEmpty(errmsg) ? true : false;
            }
            catch (Exception ex)
            {
                errmsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// 检查密码是否符合登录规则，且未与近期用过的密码重复
        /// </summary>
        /// <param name="pwd">密码</param>
        /// <param name="userId">用户Id</param>
        /// <returns></returns>
        private bool _CheckPwd(string pwd, int userId)
        {
            // The login rule is ESSystem's, where the administrator saves it; users with a positive
            // LinkId take their password history from there too, rather than the current database.
            bool isOut = false;
            ESGlobalSafeRepo rep = new ESGlobalSafeRepo();
            if (userId == 0)
            {
                rep.Connect(m_oConnState, "ESSystem", "");
            }
            else
            {
                ESUser x = GetOne(userId, null, false, false, false, false);
                if (x == null)
                {
                    return false;
                }
                if (x.LinkId > 0)
                {
                    isOut = true;
                    rep.Connect(m_oConnState, "ESSystem", "");
                }
                else
                {
                    rep.Connect(m_oConnState, "ESSystem", "");
                }
            }

            CESType_LoginRule rule = rep.GetLoginRule();
            if (rule == null)
            {
                SetErr(rep.ErrInfo);
                return false;
            }

            // The rule's own check decides whether the password is acceptable, and its error is
            // copied here on failure.
            if (!rule.CheckLoginPwd(pwd))
            {
                SetErr(rule.ErrInfo);
                return false;
            }
            string oldPwd = "";
            // History is checked only for existing users and only when PwdCycle is nonzero.
            if (rule.PwdCycle != 0 && userId != 0)
            {
                BOTable tbPwd = SubTable("ES_UserPwdHis");
                if (isOut)
                {
                    // Users with a positive LinkId read their password history from ESSystem
                    // instead of the current database.
                    tbPwd.Connect(st, "ESSystem");
                }
                tbPwd.ClearValuesAndFilter();
                tbPwd.SetFilter("UserId", userId);
                IESRecordset rs = tbPwd.GetRs(false, "", "CreTime desc");
                int iNum = rs.rowCount;
                // At most PwdCycle of the newest entries are compared. For example, with PwdCycle
                // 3 and 5 stored passwords, only the 3 most recent by CreTime are checked.
                if (iNum > rule.PwdCycle)
                {
                    iNum = rule.PwdCycle;
                }
                if (iNum > 0)
                {
                    CESEnum_PwdType type;
                    for (int i = 0; i < iNum; i++)
                    {
                        type = (CESEnum_PwdType)rs.get_fieldsInt("PwdType", 0);
                        oldPwd = rs.get_fieldsText("Pwd", "");
                        // Each stored password is compared using its own stored PwdType, so
                        // entries hashed in different ways are each verified correctly.
                        if (ESUser1._VerifyPwd(pwd, oldPwd, type))
                        {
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
        /// delete user and relative records
        /// </summary>
        /// <param name="IdsToDelete"></param>
        /// <param name="IdsDeleted"></param>
        /// <returns></returns>
        public bool Delete_n(string IdsToDelete, ref string IdsDeleted, ref string failNames, bool synchronousUser = true)
        {
            // An empty string means nothing to delete and counts as success.
            if (IdsToDelete == "")
            {
                return true;
            }
            // ---------把人员分组-------------------                
            string[] arr = IdsToDelete.Split(',');
            string[] subgrp = new string[2000];
            int q = 0;
            for (int p = 0; p < arr.Length; p++)
            {
                subgrp[q] = arr[p];
                // A group is sent when it fills up or when the last id is reached. For example,
                // 4500 ids go as 2000, 2000 and 500. The last group's unused slots are empty
                // strings, which Delete_n_ skips.
                if (q == 2000 - 1 || p == arr.Length - 1)
                {
                    if (!Delete_n_(subgrp, ref IdsDeleted, ref failNames, synchronousUser))
                    {
                        return false;
                    }
                    // q is set to -1 so that the increment below starts the next group at slot 0.
                    // The array is cleared so that leftovers from the previous group cannot be
                    // sent again.
                    q = -1;
                    Array.Clear(subgrp, 0, subgrp.Length);
                }
                ++q;
            }
            RefreshWfTaskAuthScope(IdsDeleted);
            return true;
        }


        /// <summary>
        /// First filters on every id in the group to ask RestrictDeleteKeys which ones may not be
        /// deleted. It then rebuilds the filter from the remaining ids and deletes them in one
        /// call. A null or empty first slot ends the group with success.
        /// </summary>
        private bool Delete_n_(string[] arr, ref string IdsDeleted, ref string failNames,  bool synchronousUser = true)
        {
            try
            {
                ClearFilter();         
                if (string.IsNullOrEmpty(arr[0]))
                {
                    return true;
                }

                MainTable.SetFilter("UserId", int.Parse(arr[0]), "in");
                //20200813 控制要删除人员的范围
                for (int i = 1; i < arr.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arr[i]))
                        MainTable.AddValue2Filter("UserId", int.Parse(arr[i]));
                }

                // RestrictDeleteKeys returns the restricted ids and adds their UserName values to
                // failNames. The filter is then cleared so the delete uses only the allowed ids.
                string strRestrictKeys = RestrictDeleteKeys(ref failNames, "UserName", ",");
                ClearFilter();

                bool isFirst = true;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (string.IsNullOrEmpty(arr[i]))
                    {
                        continue;
                    }
                    //不是受限的才可以删除
                    if ((("," + strRestrictKeys + ",").IndexOf("," + arr[i] + ",")) >= 0)
                    {
                        continue;
                    }

                    if (isFirst)
                    {
                        MainTable.SetFilter("UserId", int.Parse(arr[i]), "in");
                        isFirst = false;
                    }
                    else
                    {
                        MainTable.AddValue2Filter("UserId", int.Parse(arr[i]));
                    }
                    if (IdsDeleted != "")
                    {
                        IdsDeleted = IdsDeleted + ",";
                    }
                    // IdsDeleted grows across groups, so the sync below receives every id deleted
                    // so far, not just this group's ids.
                    IdsDeleted = IdsDeleted + arr[i].ToString();
                }
                    // When every id in the group was restricted or empty, no delete is issued.
                    if (isFirst)
                    {
                        return true;
                    }
                    // ------------------------------------------
                    //20200813 调整为删除一起调用（这样不会提交失败在接下来接着删除之前受限删除不成功的）

                    if (synchronousUser)
                    {
                        SynchronousUserWhenDelete(IdsDeleted);
                    }
                  // All allowed users in the group are removed by a single delete over the "in"
                  // filter, after the sync call.
                  return Delete(true);


            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }

        }

        /// <summary>
        /// delete user and relative records
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dba"></param>
        /// <returns></returns>
        public bool Delete(int id, IDBAccessor dba = null)
        {
            // Loads the user first so the name is available for the log. A missing user counts as
            // already deleted and returns true. A failed lookup returns false.
            bool bFirstLevelTrans = false;
            try
            {
                MainTable.SetFilter("UserId", id);
                if (!MainTable.GetOne(BasicFldsOfMain() + ",UserName", false))
                {
                    return false;
                }
                if (MainTable.RecordNum == 0)
                {
                    return true;
                }
                string userName = MainTable.GetFldText("UserName");
                BeginTrans(ref bFirstLevelTrans);

                // The order inside the transaction is: delete the user, sync, refresh auth scopes,
                // write the log, then commit. Any exception ends the transaction in finally
                // without a commit.
                if (Delete(false, false, true) == false)
                {
                    return false;
                }

                // sysUser-----------------------------
                SynchronousUserWhenDelete(id.ToString());

                // ------------------------------------
                RefreshWfTaskAuthScope(id.ToString());
                DBHelper.LogAction(new ESLogItem(GetErrMsg(1108),
                    GetErrMsg(1139, new string[] { userName }), CESEnum_AppNo.ExcelClient,
                    CESEnum_LogType.UserOperation), m_oDba, m_oConnState);

                return CommitTrans(ref bFirstLevelTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(bFirstLevelTrans);
            }
        }



        /// <summary>
        /// Removes the given ids from the comma-separated UserIds of every SpecifiedUser row in
        /// ES_WftAuthScope. A row that becomes empty is deleted, and otherwise the row is updated.
        /// It runs in its own nested transaction. Errors are passed to ThrowError rather than
        /// returned.
        /// </summary>
        private void RefreshWfTaskAuthScope(string userIds)
        {
            bool bFirstLevelTrans = false;
            try
            {
                BeginTrans(ref bFirstLevelTrans);
                string sqlScope = string.Format("select tId,UserIds from ES_WftAuthScope Where ScopeType = {0}", ((int)CESEnum_WftAuthScopeType.SpecifiedUser).ToString());
                IESRecordset rsScope = m_oDba.ExecQuery(sqlScope, null, "");
                string[] userIdArray;
                string userIdstrAfter = "";
                string sqlUpdate = "";
                int tId = 0;
                string userIdstr = "";
                bool hasDeleteId = false;
                for (int i = 0; i < rsScope.rowCount; i++)
                {
                    if (!string.IsNullOrEmpty(rsScope.get_fieldsText(1)))
                    {
                        hasDeleteId = false;
                        userIdArray = userIds.Split(',');
                        // The list is wrapped in commas so that whole ids are matched. For
                        // example, ",3,7,9," with id 7 removed becomes ",3,9,", which is then
                        // trimmed to "3,9" and written back.
                        userIdstr = "," + rsScope.get_fieldsText(1) + ",";
                        for (int j = 0; j < userIdArray.Length; j++)
                        {
                            if (userIdstr.Contains("," + userIdArray[j] + ","))
                            {
                                userIdstr = userIdstr.Replace("," + userIdArray[j] + ",", ",");
                                hasDeleteId = true;
                            }
                        }
                        if (hasDeleteId)
                        {
                            userIdstrAfter = userIdstr.Trim(',');
                            tId = rsScope.get_fieldsInt(0);
                            if (string.IsNullOrEmpty(userIdstrAfter))
                            {
                                sqlUpdate = string.Format("delete ES_WftAuthScope where tId ={0} and ScopeType = '{1}' ", tId,
                                   ((int)CESEnum_WftAuthScopeType.SpecifiedUser).ToString());
                                DBHelper.InsertData2_d_(m_oDba, st, "", "ES_WftAuthScope", "ES_WftAuthScope",
                                    string.Format("tId ={0} and ScopeType = {1}", tId, ((int)CESEnum_WftAuthScopeType.SpecifiedUser).ToString()), null);
                            }
                            else
                            {
                                sqlUpdate = string.Format("update ES_WftAuthScope set UserIds = '{0}', UpdTime=getdate() where tId = {1} and ScopeType = {2}", userIdstrAfter.Replace("'", "''"), tId
                                            , ((int)CESEnum_WftAuthScopeType.SpecifiedUser).ToString());
                                // The update uses getdate(), which is replaced with now() for
                                // MySQL and MariaDB.
                                if (m_oDba.DBMSType == DBMSTypes.Mysql || m_oDba.DBMSType == DBMSTypes.MariaDB)
                                {
                                    sqlUpdate = sqlUpdate.Replace("getdate()", "now()");
                                }
                            }
                            m_oDba.ExecSql(ref sqlUpdate);
                        }
                    }
                    rsScope.MoveNext();
                }
                CommitTrans(ref bFirstLevelTrans);
                return;
            }
            catch (Exception ex)
            {
                ThrowError(ex.Message);
                return;
            }
            finally
            {
                EndTrans(bFirstLevelTrans);
            }
        }

        /// <summary>
        /// Always loads the ES_v_DeptOrg view and adds the optional sub-tables according to the
        /// flags. When nothing matches the filter, it sets error 1109 with the earlier error text
        /// and number if there is one, or 1131 if not, and returns false.
        /// </summary>
        private bool _GetData(IDBAccessor dba = null, bool mainPkOnly = false,
    bool withSysRole = false, bool withChargeDept = false, bool withOption = false, string mainFlds = "")
        {
            try
            {
                // A passed accessor is joined, so the read sees uncommitted changes in the
                // caller's transaction.
                if (dba != null)
                {
                    JoinTrans(dba);
                }
                string strSubNames = "ES_v_DeptOrg";
                if (withSysRole)
                {
                    strSubNames += ",ES_v_UserSysRole";
                }
                if (withChargeDept)
                {
                    strSubNames += ",ES_v_DeptAdmin";
                }
                if (withOption)
                {
                    strSubNames += ",ES_UserOption";
                }
                if (GetOne(mainPkOnly, strSubNames, mainFlds) == false)
                {
                    return false;
                }
                if (MainTable.RecordNum == 0)
                {
                    if (ErrInfo.ErrDescription != "")
                    {
                        SetErr(1109, new string[] { ErrInfo.ErrDescription + "(" + ErrInfo.ErrNumber.ToString() + ")" });
                    }
                    else
                    {
                        SetErr(1131);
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
        /// 搜索人员 
        /// </summary>
        /// <returns></returns>
        private ESUser _GetOne(IDBAccessor dba = null, bool mainPkOnly = false,
            bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false,
            string mainFlds = "", ESAddPropSettings addPropSettings = null)
        {
            try
            {
                if (!_GetData(dba, mainPkOnly, withSysRole, withChargeDept, withOption, mainFlds))
                {
                    return null;
                }
                ESUser x = new ESUser();
                // The object is built from row 0 of the loaded data, with the sub-table flags
                // matching those used in the query.
                x = _GetBO(0, withSysRole, false, withChargeDept, withOption);

                if (withUiCustom)
                {
                    RefreshUiCustom(ref x);
                }
                if (addPropSettings != null)
                {
                    x.AddProp = GetAddProp(x.Id, addPropSettings);
                }
                return x;

            }
            catch (Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }
        /// <summary>
        /// 根据userId来获取一个人 
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="dba">数据连接对象</param>
        /// <param name="withSysRole">是否带角色</param>
        /// <param name="withUiCustom">是否带ui定制</param>
        /// <param name="withChargeDept">是否带部门负责人标记</param>
        /// <param name="withOption">是否带个人设置</param>
        /// <returns>人员基础属性</returns>
        public ESUser GetOne(int userId, IDBAccessor dba = null,
            bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false, ESAddPropSettings addPropSettings = null)
        {
            // Values and filter are both cleared, so a lookup made earlier on this instance cannot
            // narrow this one.
            ClearValuesAndFilter();
            MainTable.SetFilter("UserId", userId);
            return _GetOne(dba, false, withSysRole, withUiCustom, withChargeDept, withOption, "", addPropSettings: addPropSettings);
        }

        /// <summary>
        /// 获取获取人员信息
        /// </summary>
        /// <param name="nameOrLogin">人员姓名或人员登陆名.
        ///        cannot be blank , means a certain user</param>
        /// <param name="keyName">indicating the name of key</param>
        /// <param name="dba"></param>
        /// <param name="withSysRole"></param>
        /// <param name="withUiCustom"></param>
        /// <param name="withChargeDept"></param>
        /// <returns></returns>
        public ESUser GetOne(string nameOrLogin, CESEnum_KeyName keyName, IDBAccessor dba = null,
            bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false,
            string mainFlds = "")
        {
            ClearValuesAndFilter();
            // Only name and login keys set a filter. Any other keyName adds no condition.
            switch (keyName)
            {
                case CESEnum_KeyName.esbyname:
                    MainTable.SetFilter("UserName", nameOrLogin);
                    break;
                case CESEnum_KeyName.esByNo:
                    MainTable.SetFilter("UserLogin", nameOrLogin);
                    break;
            }
            return _GetOne(dba, false, withSysRole, withUiCustom, withChargeDept, withOption, mainFlds);
        }

        /// <summary>
        /// get one
        /// </summary>
        public ESUser GetOne(string info, CESEnum_UserFilterType type)
        {
            // Only the filter is cleared here, not the values. UserLogin is the default field for
            // types not listed below.
            ClearFilter();
            string fldName = "UserLogin";
            switch (type)
            {
                case CESEnum_UserFilterType.userName:
                    fldName = "UserName";
                    break;
                case CESEnum_UserFilterType.mobilePhone:
                    fldName = "MobilePhone";
                    break;
                case CESEnum_UserFilterType.email:
                    fldName = "Email";
                    break;
                case CESEnum_UserFilterType.openId:
                    fldName = "OpenId";
                    break;
                case CESEnum_UserFilterType.emailOrPhone:
                    fldName = info.Contains('@') ? "Email" : "MobilePhone";
                    break;
            }
            MainTable.SetFilter(fldName, info);
            // Uses the base GetOne without the sub-table options, so the returned user has only
            // what _GetBO(0) builds from the main row.
            if (GetOne(false))
            {
                return _GetBO(0);
            }
            else
            {
                return null;
            }
        }
        //------------EOF GET ------------------------
    }
    #endregion
    //===================EOF OUT DIR=======================

