/*
 * Defines the LDAP synchronisation task, a list of such tasks, and a repository that keeps the
 * task in the shared auto-task table under type Ldap or LdapSAMAcc. Row mapping and schedule
 * handling come from ESAutoTaskRepo helpers, while Save and Delete wrap the task row and its
 * schedule entries in one transaction. LdapTimingSync loads the task and the home settings and
 * fetches directory users as XML. It then matches each entry to an existing user by lowercased
 * login, saves it, and disables the LDAP users that did not appear.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;

namespace VeltaTra
{
    #region Task

    public class ESSyncLdap : ESAutoTask
    {
        public ESSyncLdap()
        {
            // Every new instance starts as an Ldap task, including the empty one GetOne returns
            // when no task is stored.
            this.TaskType = CESEnum_AutoTaskType.Ldap;
        }
    }

    public class ESSyncLdaps : BOList<ESSyncLdap>
    {
        public ESSyncLdaps()
        {

        }
    }
    #endregion
    #region TaskRepo
    /// <summary>
    /// The Connect, ConnectLocal and JoinTrans members declared with new forward their arguments
    /// unchanged to the base versions.
    /// </summary>
    public class ESSyncLdapRepo : ESAutoTaskRepo
    {
        public new void Connect(CLDBCommon.CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
        }
        public new void Connect(CLDBCommon.IDBAccessor dba)
        {
            base.Connect(dba);
        }

        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
        }

        public new void JoinTrans(CLDBCommon.IDBAccessor dba)
        {
            base.JoinTrans(dba);
        }
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
        }

        protected override void Init_()
        {
            base.Init_();
        }

        protected override void GetBO_()
        {
            base.GetBO_();
        }

        protected override void SetBO_()
        {
            base.SetBO_();
        }

        private ESSyncLdap _GetBO(int index = 0)
        {
            ESSyncLdap oTask = new ESSyncLdap();
            ESAutoTask x = oTask;
            // The derived object is filled through a base-typed reference, so the shared auto-task
            // mapping populates it before oTask is returned.
            _GetBO0(ref x, index);
            return oTask;
        }

        private void _SetBO(ref ESSyncLdap x)
        {
            // Clears only the values, not the filters, before the base mapping writes the task.
            ClearValues();
            ESAutoTask xx = x;
            _SetBO0(ref xx);
        }
        #region sche
        /// <summary>
        /// Looks first for a task of type Ldap, then for LdapSAMAcc, and maps the first row found.
        /// A query failure gives null, while finding no row of either type gives a new empty task,
        /// so callers can tell "none stored" from an error.
        /// </summary>
        public ESSyncLdap GetOne()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Ldap, "=");
            if (!GetOne(false))
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.LdapSAMAcc, "=");
                if (!GetOne(false))
                {
                    return null;
                }
                if (MainTable.RecordNum == 0)
                {
                    return new ESSyncLdap();
                }
            }
            return _GetBO(0);
        }
        /// <summary>
        /// Runs one query per task type; if either fails the whole result is null and rows already
        /// collected are dropped.
        /// </summary>
        public ESSyncLdaps GetAll()
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Ldap, "=");
            if (!GetList(true))
            {
                return null;
            }
            ESSyncLdaps xs = new ESSyncLdaps();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                xs.Add(_GetBO(i));
            }
            // The Ldap rows are collected first, then the LdapSAMAcc rows from this second query
            // are appended to the returned list.
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.LdapSAMAcc, "=");
            if (!GetList(true))
            {
                return null;
            }
            ESSyncLdap x = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                xs.Add(x);
            }
            return xs;
        }

        public bool Delete(int taskId)
        {
            bool startTrans = false;
            try
            {
                // Only the filter is cleared before TaskId is set. Unfinished schedule entries are
                // removed first, inside the same transaction as the task row, so both are
                // committed together.
                ClearFilter();
                BeginTrans(ref startTrans);
                DeleteUnFinishedSche_(taskId);
                MainTable.SetFilter("TaskId", taskId, "=");
                if (!Delete(true))
                {
                    return false;
                }
                return CommitTrans(ref startTrans);
            }
            catch(Exception ex)
            {
                SetErr(ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }
        public bool Save(ref ESSyncLdap x)
        {
            bool startTrans = false;
            try
            {
                // ExistsInDB is read before anything changes and chooses between Add and Update
                // for the task row.
                bool isAddAction = !x.ExistsInDB;
                // The name is fixed to LDAP, and Name_0 is set to match before the row values are
                // written.
                x.Name = "LDAP";
                x.Name_0 = x.Name;
                _SetBO(ref x);
                bool b = false;
                BeginTrans(ref startTrans);
                if (isAddAction)
                {
                    b = Add(true);
                }
                else
                {
                    b = Update(true);
                }
                if (!b)
                {
                    return false;
                }

                // The schedule is saved after the task row and before the commit, so an exception
                // from SaveSche_ lands in the catch and the commit is skipped.
                SaveSche_(x);
                return CommitTrans(ref startTrans);
            }
            catch (Exception ex)
            {
                SetErr(ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(startTrans);
            }
        }

        /// <summary>
        /// Replaces pending schedule entries with one new entry. If the next time computed from the
        /// last processed time is already earlier than now, it is computed again from now, so no
        /// entry is created in the past.
        /// </summary>
        public bool RefreshSche(ESSyncLdap x)
        {
            try
            {
                DeleteUnFinishedSche_(x.Id);
                DateTime lastPTime = GetLastPTime(x.Id);
                var nextTime = x.Schedule.GetNextTime(lastPTime);
                if (nextTime < DateTime.Now)
                {
                    nextTime = x.Schedule.GetNextTime(DateTime.Now);
                }
                return NewSche(x.Id, nextTime);
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }
        #endregion

        public bool LdapTimingSync(int taskId, ref ESSyncLdap syncLdap)
        {
            try
            {
                // Errors left by earlier calls are cleared, so any error text afterwards belongs
                // to this run.
                ClearErr();
                ESSyncLdap oTask = GetOne();
                if (oTask == null)
                {
                    return false;
                }
                // The loaded task is returned through syncLdap even when the sync fails later.
                syncLdap = oTask;

                ESHomeRepo homeRepo = new ESHomeRepo();
                homeRepo.Connect(st);

                ESHome oESHome = homeRepo.GetOne();
                if (oESHome == null)
                {
                    return false;
                }
                // A missing home record returns false before this check.
                if (!oESHome.LDEnable)
                {
                    // 设置没有开启域登录的情况
                    return true;
                }

                // 获得域的用户xml，存放在lstUsers中

                string errMsg = "";

                var lstUsers = oESHome.GetUsersFromLDSNew(ref errMsg, "");
                // If the first fetch reports an error, a second fetch method is tried. Its error
                // of exactly "1" is raised as message 55606, any other non-empty error is raised
                // as it is, and an empty result afterwards is error 55607.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    lstUsers = oESHome.GetUsersFromLDSNew2(ref errMsg, "");
                    if (errMsg == "1")
                    {
                        ThrowError(GetErrMsg(55606));
                    }
                    else if (!string.IsNullOrEmpty(errMsg))
                    {
                        ThrowError(errMsg);
                    }
                }
                if (string.IsNullOrEmpty(lstUsers))
                {
                    ThrowError(GetErrMsg(55607));
                }

                // 所有部门
                ESDeptRepo deptRepo = new ESDeptRepo();
                deptRepo.Connect(st);
                ESDepts allDept = deptRepo.GetList();
                // Department full names are keyed with '-' turned into '/', e.g. a stored
                // Sales-East becomes Sales/East, the form an LDAP ou or department value must have
                // to match. Two departments giving the same key make Add throw, ending the run in
                // the catch.
                Dictionary<string, int> deptFullName = new Dictionary<string, int>();
                foreach (ESDept item in allDept)
                {
                    deptFullName.Add(item.FullName.Replace("-", "/"), item.Id);
                }

                // 所有用户
                ESUserRepo userRepo = new ESUserRepo();
                userRepo.Connect(st);
                ESUsers users = null;
                // Lookups below use lowercased logins as keys, and new users are added under that
                // same key.
                users = userRepo.GetAll();

                if (users == null)
                {
                    ThrowError(userRepo.ErrInfo);
                }

                // 处于启用状态，但登录库里面没有的域用户
                string adUsers = "";
                // adUsers starts as a comma list of the ids of all LDAP users; ids found in the
                // directory are removed below, and those that remain are disabled at the end.
                foreach (ESUser item in users)
                {
                    if (item.UType == CESEnum_UserType.ldapUser)
                    {
                        Pubfunc.f_appItemToList(item.Id.ToString(), ref adUsers, ",", false);
                    }
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(lstUsers);
                XmlElement xEle, xEle1;

                xEle = doc.DocumentElement;

                string ldapDn,
                      userDName,
                      userLogin,
                      userDept = "",
                      userEmail,
                      userMobilePhone,
                      userPwd,
                      uac;
                int deptId;
                CESEnum_UserState userState;

                // Each child of the root element is one directory entry, and its values are read
                // from attributes.
                for (int i = 0; i < xEle.ChildNodes.Count; i++)
                {
                    xEle1 = (XmlElement)xEle.ChildNodes.Item(i);
                    ldapDn = GetLdapAttr(xEle1, "DN");
                    // Entries without a DN, or with the DN "-", are skipped.
                    if (string.IsNullOrEmpty(ldapDn) || ldapDn == "-")
                    {
                        continue;
                    }

                    // GetLdapAttr takes the first non-empty attribute in the list, so name wins
                    // over displayname, then cn.
                    userDName = GetLdapAttr(xEle1, "name,displayname,cn");
                    // LDUidFirst decides whether uid or samaccountname is preferred for the login;
                    // cn is the fallback in both orders.
                    if (oESHome.LDUidFirst)
                    {
                        userLogin = GetLdapAttr(xEle1, "uid,samaccountname,cn");
                    }
                    else
                    {
                        userLogin = GetLdapAttr(xEle1, "samaccountname,cn,uid");
                    }
                    if (string.IsNullOrEmpty(userDName) || string.IsNullOrEmpty(userLogin))
                    {
                        continue;
                    }

                    userDept = GetLdapAttr(xEle1, "ou,department");
                    userEmail = GetLdapAttr(xEle1, "mail");
                    userMobilePhone = GetLdapAttr(xEle1, "telephonenumber,mobile");
                    userPwd = GetLdapAttr(xEle1, "userpassword");

                    // A missing or unknown department places the user in the _root department.
                    if (string.IsNullOrEmpty(userDept) || !deptFullName.ContainsKey(userDept))
                    {
                        userDept = allDept.Item("_root").Name;
                        deptId = allDept.Item("_root").Id;
                    }
                    else
                    {
                        deptId = deptFullName[userDept];
                    }

                    uac = GetLdapAttr(xEle1, "useraccountcontrol");
                    // Bit 0x2 of useraccountcontrol marks the account stopped: 514 (512 + 2) is
                    // stopped, 512 is normal, and a missing value means normal. A non-numeric
                    // value makes int.Parse throw and ends the run.
                    if (uac != "" && (int.Parse(uac) & 0x2) == 0x2)
                    {
                        userState = CESEnum_UserState.stopped;
                    }
                    else
                    {
                        userState = CESEnum_UserState.normal;
                    }

                    ESUser x;
                    // An existing user is updated in place and its id taken off the disable list.
                    // A new user is created only when the entry is not stopped and takes its
                    // sign-on options from the home settings.
                    if (users.ContainsKey(userLogin.ToLower()))
                    {
                        x = users.Item(userLogin.ToLower());
                        Pubfunc.f_removeItemFromList(x.Id.ToString(), ref adUsers, ",");
                    }
                    else
                    {
                        if (userState == CESEnum_UserState.stopped)
                        {
                            continue;
                        }
                        x = new ESUser();
                        x.SynLogin = oESHome.UiOption.SynLogin;
                        x.ExitOnNewLogin = oESHome.UiOption.ExitOnNewLogin;
                    }

                    x.UType = CESEnum_UserType.ldapUser;

                    x.LdDn = ldapDn;
                    x.Name = GetNewName(userDName, userLogin.ToLower(), users);
                    x.Login = userLogin;
                    // Only an Ldap task sets the department; under LdapSAMAcc an existing user
                    // keeps its DeptId.
                    if (oTask.TaskType == CESEnum_AutoTaskType.Ldap)
                    {
                        x.DeptId = deptId;
                    }
                    x.Email = userEmail;
                    x.MobilePhone = userMobilePhone;
                    // The password is overwritten only when the directory supplies one.
                    if (!string.IsNullOrEmpty(userPwd))
                    {
                        x.Pwd = userPwd;
                    }
                    x.DispName = x.Name;
                    x.AccState = (int)userState;

                    // Each user is saved on the dba connection; a failed save throws, so later
                    // entries are not processed.
                    if (! userRepo.Save(ref x, false, false, false, dba))
                    {
                        ThrowError(userRepo.ErrInfo);
                    }

                    // A newly created user is added to users, so a later entry with the same login
                    // updates it, and GetNewName sees its name.
                    if (!users.ContainsKey(userLogin.ToLower()))
                    {
                        users.Add(userLogin.ToLower(), x);
                    }
                }
                // Users of type ldapUser that were not met in this run are set to disabled in one
                // call.
                if(!string.IsNullOrEmpty(adUsers) && !userRepo.UpdateUserState(adUsers, CESEnum_UserState.disabled))
                {
                    ThrowError(userRepo.ErrInfo);
                }

                // The commit is made on dba directly, after every user has been written.
                dba.CommitTrans();
                return true;
            }
            catch(Exception ex)
            {
                SetErr(ex);
            }
            return false;
        }
        /// <summary>
        /// Returns the first non-empty value among the comma-separated attribute names, tried in
        /// order, or "" when attrs is empty or none of them has a value.
        /// </summary>
        private string GetLdapAttr(XmlElement node, string attrs)
        {
            if(string.IsNullOrEmpty(attrs))
            {
                return "";
            }
            string t;
            string[] arr = attrs.Split(",");
            for (int i=0;i< arr.Length; i++)
            {
                t = node.GetAttribute(arr[i]);
                if (!string.IsNullOrEmpty(t))
                {
                    return t;
                }
            }
            return "";
        }


        /// <summary>
        /// Appends "1" while another user with a different lowercased login has the name, so "Ann"
        /// becomes "Ann1", then "Ann11" if that is taken too. The user's own stored name never
        /// counts as a clash.
        /// </summary>
        private string GetNewName(string userName, string userLogin, ESUsers oUsers)
        {
            foreach (ESUser user in oUsers)
            {
                if (user.Name == userName && user.Login.ToLower() != userLogin)
                {
                    return GetNewName(userName + "1", userLogin, oUsers);
                }
            }
            return userName;
        }
    }
    #endregion
}
