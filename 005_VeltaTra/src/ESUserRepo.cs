/*
 * Copies user accounts from the global database, reached as ESSystem, into each application's own
 * database, and maps global user ids to application user ids. SyncGlobalUserToApp picks the
 * applications whose bound departments lie on the user's department path. It then either inserts
 * the user into each of them or updates a match found by login, reconnecting the same repository
 * objects to each application database in turn. UserSimple and UserSimples hold lightweight user
 * or role rows and join their fields into comma lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

public partial class ESUserRepo : BOSet
{
    /// <summary>
    /// 根据全局端用户信息同步到应用端
    /// </summary>
    /// <param name="user">全局端用户</param>
    /// <param name="oldDeptId">旧部门id</param>
    /// <param name="newUser">是否新用户</param>
    public void SyncGlobalUserToApp(ESUser user, int oldDeptId, bool newUser)
    {
        //获取用户属于哪些应用环境
        ESDeptRepo deptRepo = new ESDeptRepo();
        // Both repositories start on the global database; later they are reconnected to each
        // application database, so calls after that point read application data.
        deptRepo.Connect(st, "ESSystem");
        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(st, "ESSystem");

        ESUserRepo userRepo = new ESUserRepo();

        List<cESApplication> appList_ = new List<cESApplication>();
        List<cESApplication> appList_2 = new List<cESApplication>();

        // dept is the user's current global department; oldDept is loaded only when the caller
        // passes a different, positive old id.
        var dept = deptRepo.GetOne(user.DeptId);
        ESDept oldDept = null;
        if(dept.Id != oldDeptId && oldDeptId > 0)
            oldDept = deptRepo.GetOne(oldDeptId);

        foreach (var app in appRepo.GetAll())
        {
            var depts = deptRepo.GetDeptAppList(app.AppId);  //获取属于这些应用的部门（在全局端的部门id）
            foreach (var d in depts) 
            {
                // Path lists ancestor ids between dots, so '.1.5.12.' becomes 1, 5 and 12, and an
                // application bound to department 5 includes every user below it. The Contains
                // check keeps each application once.
                if (dept.Path.Trim('.').Split('.').Contains(d.ToString()))
                {
                    if (!appList_.Contains(app))
                        appList_.Add(app);
                }
                // appList_2 collects the applications reached from the old department, used only
                // to clear stale links after a move.
                if (dept.Id != oldDeptId && oldDeptId > 0 && oldDept != null && !string.IsNullOrWhiteSpace(oldDept.Path) && oldDept.Path.Trim('.').Split('.').Contains(d.ToString()))
                {
                    appList_2.Add(app);
                }
            }
        }
        var connStr = "";
        if (newUser)
        {
            foreach (var app in appList_)
            {
                deptRepo.Connect(st, app.Db);
                userRepo.Connect(st, app.Db);

                ESDepts appDepts = deptRepo.GetList(-1, "");
                // Global root department 1 maps to application department 2; any other department
                // is found by a LinkId equal to the global id. When there is no counterpart, the
                // user is skipped in that application.
                ESDept appDept = dept.Id == 1 ? appDepts.FirstOrDefault(o => o.Id == 2) : appDepts.FirstOrDefault(o => o.LinkId == dept.Id);
                if (appDept != null)
                {
                    // The same user object is saved into every application and Save takes it by
                    // ref, so Id is reset to 0 and DeptId replaced before each save.
                    user.Id = 0;
                    user.DeptId = appDept.Id;
                    userRepo.Save(ref user, false, false, false);
                    userRepo.SyncGlobalUser(user, ref connStr);
                }
            }
        }
        else
        {
            // Runs only when the department changed; it clears LinkId on rows in each old
            // application that still point at this global user.
            if (oldDeptId != user.DeptId && oldDeptId > 0)
            {
                foreach (var app in appList_2)
                {
                    // This repository itself, not userRepo, is reconnected here, so the SQL runs
                    // on that application's database and is committed per application.
                    Connect(st, app.Db);

                    var cn = DBHelper.CreateDba(st);
                    string sSql = "update ES_User set LinkId = 0 where LinkId = " + user.LinkId.ToString(); //避免已经换部门用户原来所在环境留下全局端的用户id
                    cn.ExecSql(ref sSql);
                    cn.CommitTrans();
                }
            }
            foreach (var app in appList_)
            {
                // newUser is reused as a per-application flag meaning the login had no match in
                // that database.
                newUser = false;

                userRepo.Connect(st, app.Db);
                //以用户名称进行匹配
                ESUser appUser = userRepo.GetList("", 0, -1, "", false, "", false, 0, false, true).FirstOrDefault(o => o.Login == user.Login);

                deptRepo.Connect(st, app.Db);
                ESDept appRoot = deptRepo.GetOne("_root");
                ESDepts appDepts = deptRepo.GetList(-1, "");
                ESDept appDept = user.DeptId == 1 ? appDepts.FirstOrDefault(o => o.Id == 2) : appDepts.FirstOrDefault(o => o.LinkId == user.DeptId);

                if (appUser == null)
                {
                    appUser = new ESUser();
                    appUser.Id = 0;
                    appUser.LstLoginTime = new DateTime(1899, 12, 30);
                    newUser = true;
                }

                // Falls back to the application's _root department when no mapped department
                // exists, so this path never skips a user, unlike the new-user path.
                appUser.DeptId = appDept != null ? appDept.Id : appRoot.Id;


                appUser.LinkId = user.LinkId;//LinkId 指向全局用户的LinkId，而不是GlobalUserId
                appUser.Name = user.Name;
                appUser.Email = user.Email;
                appUser.FirstName = user.FirstName;
                appUser.WxAccount = user.WxAccount;
                appUser.LastName = user.LastName;
                appUser.Name = user.Name;
                appUser.DispName = user.DispName;
                appUser.IpList = user.IpList;
                appUser.MacList = user.MacList;
                appUser.Login = user.Login;
                appUser.PwdInDB = user.PwdInDB;
                appUser.PwdType = user.PwdType;
                appUser.PwdMd5SM4 = user.PwdMd5SM4;
                appUser.AccState = user.AccState;
                appUser.MobilePhone = user.MobilePhone;
                appUser.SynLogin = user.SynLogin;
                appUser.PwdNoChange = user.PwdNoChange;
                appUser.ExitOnNewLogin = user.ExitOnNewLogin;
                appUser.NoAgent = user.NoAgent;
                appUser.SmsVerify = user.SmsVerify;
                appUser.EmailVerify = user.EmailVerify;
                // The three external account ids are copied only at feature level 3 or higher;
                // otherwise the application keeps its own values.
                if (m_oConnState.loginInfo.feature >= 3)
                {
                    appUser.WxUserId = user.WxUserId;
                    appUser.DingUserId = user.DingUserId;
                    appUser.FsUserId = user.FsUserId;
                }

                // Hashes and PwdType are copied as stored rather than through Pwd, and PwdBeenSet
                // is cleared, so this object is not marked as having had a password set.
                appUser.PwdBeenSet = false;
                userRepo.Save(ref appUser, false, false, false);
                
                // Only users created in this pass are handed to SyncGlobalUser, which shares one
                // connStr across all calls in this method.
                if (newUser)
                {
                    userRepo.SyncGlobalUser(appUser, ref connStr);
                }                
            }
        }
    }

    /// <summary>
    /// 根据token的appid和LinkId（用户id，全局端）查询出对应应用端的用户id
    /// </summary>
    /// <param name="linkIds">用户id</param>
    /// <returns>用户id</returns>
    public string GetUserIdsInApp(string linkIds)
    {
        // linkIds is a comma-separated list of global user ids matched against LinkId. For
        // example, '3,7' gives the application ids of users linked to 3 or 7, such as '15,22', or
        // an empty string when none match. A failed query throws with the table's error text.
        ClearValuesAndFilter();
        MainTable.SetFilterIn("LinkId", linkIds, false, ',');
        if (!MainTable.GetList(false, "UserId,UserName,DeptId,DeptName,UserLogin,RoleNames,DeptNo"))
            ThrowError(MainTable.ErrInfo);

        ESUsers list_ = new ESUsers();
        ESUser b = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            b = _GetBO(i, false, false, false);
            list_.Add(b.Name, b, b.Id);
        }

        return string.Join(",", list_.Select(o => o.Id).ToList());
    }

    /// <summary>
    /// Names the numeric error codes this repository reports.
    /// </summary>
    private enum ErrCode
    {
        Undefined = -1,
        user_not_found = 1131,
        user_found_error = 1109,
        can_not_delete_super_of_other_user = 1107,
        can_not_delete_logon_user = 1185,//不允许删除当前登录的用户
    }
}

public class UserSimple : BOItem
{
	public int UserId { get; set; }
	public string UserName { get; set; }
	public string UserLogin { get; set; }
	public int DeptId { get; set; }
	public string DeptName { get; set; }
    public int RoleId { get; set; }
    public string RoleName { get; set; }

    /// <summary>
    /// Fills only the user and department fields; the role constructor below fills only RoleId and
    /// RoleName, and the rest keep their defaults.
    /// </summary>
    public UserSimple(int userId, string userName, string userLogin, int deptId, string deptName)
	{
		UserId = userId;
		UserName = userName;
		UserLogin = userLogin;
		DeptId = deptId;
		DeptName = deptName;
	}

    public UserSimple(int roleId, string roleName)
    {
        RoleId = roleId;
        RoleName = roleName;
    }

    /// <summary>
    /// Nothing to refresh after a save.
    /// </summary>
    internal override void AfterSave_()
    {
    }
}

public class UserSimples : BOList<UserSimple>
{
    /// <summary>
    /// Each joined list keeps list order; an empty list gives an empty string.
    /// </summary>
    public string UserIds
    {
        get
        {
            if (Count == 0) return "";
            return string.Join(",", this.Select(o => o.UserId).ToList());
        }
    }

    public string UserNames
    {
        get
        {
            if (Count == 0) return "";
            return string.Join(",", this.Select(o => o.UserName).ToList());
        }
    }

    public string RoleNames
    {
        get
        {
            if (Count == 0) return "";
            return string.Join(",", this.Select(o => o.RoleName).ToList());
        }
    }

    public string GetName(string key, int type)
    {
        //获取指定类型，指定key的姓名
        if (!ContainsKey(key)) return "";

        var item = this.Item(key);
        if (type == 0)
        {
            return item.RoleName;
        }
        else
        {
            return item.UserName;
        }
    }
}
