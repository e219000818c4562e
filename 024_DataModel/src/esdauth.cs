/*
 * Stores and reads folder access grants for roles, users and managers, and reports what the
 * logged-in user may do on folders. ESDmAuthRepo declares the ES_DMAUTH main table and three
 * sub-tables in Init_, and converts rows to ESDmAuth objects and back by row index. Save replaces
 * a folder's whole grant set in one transaction, first giving new entries IDs through GetAuthIds;
 * grant-list reads go through _GetAuth, which adds department names from a second repository.
 * ESDmAuths merges grants for the same role and department list or the same user. Each read or
 * save method first clears the error and filters, and reports failure as false or null.
 */
using System;
using System.Collections.Generic;

using CLDBCommon;
using System.Resources;

using static Aldetra.EasyShare.PublicFunctions.Pubfunc;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;

/// <summary>
/// 文件文件夹访问权限对象
/// </summary>
public class ESDmFolderUseAuth
{
    public bool r;
    public bool c;
    public bool u;
    public bool d;
    public bool m;
    public bool saveAs;
    public bool onlineR;
    /// <summary>
    /// Leaves all seven flags false, the same state GetFolderUseAuth sets through the other
    /// constructor before it reads any row.
    /// </summary>
    public ESDmFolderUseAuth()
    {

    }

    /// <summary>
    /// Arguments are assigned in the order r, c, u, d, m, saveAs, onlineR, the same order
    /// GetFolderUseAuth uses.
    /// </summary>
    public ESDmFolderUseAuth(bool r, bool c, bool u, bool d, bool m, bool saveAs, bool onlineR)
    {
        this.r = r;
        this.c = c;
        this.u = u;
        this.d = d;
        this.m = m;
        this.saveAs = saveAs;
        this.onlineR = onlineR;
    }
}

/// <summary>
/// 文件夹访问权限ESDmAuth
/// </summary>
public class ESDmAuth : ESDmBase
{
    /// <summary>
    /// Zero means no ID yet; Save calls GetAuthIds, which replaces each zero with a sequence ID
    /// before the rows are written.
    /// </summary>
    public int AuthId;
    public int FolderId;                    // 文件夹ID
    public int UserOrRole;                  // 权限对象：0-角色，1-用户，2-管理员
    /// <summary>
    /// UserId forms the list key when UserOrRole is 1 or 2, RoleId when it is 0 (see
    /// ESDmAuths.Add).
    /// </summary>
    public int UserId;
    public int RoleId;
    public int DeptScope;                   // 部门范围：0-不限，1-指定部门及下级部门，2-指定部门
    /// <summary>
    /// Parsed by _GetAuth as comma-separated integers, so each item must be numeric or int.Parse
    /// throws.
    /// </summary>
    public string DeptIds;                  // 部门范围：指定部门IDs

    /// <summary>
    /// Stored in INT columns; _GetBO maps exactly 1 to true and any other value to false.
    /// </summary>
    public bool R;
    public bool C;
    public bool U;
    public bool D;
    public bool SaveAs;
    public bool OnlineR;

    public string RoleName;                 // 非表中字段，方便界面使用
    public string UserName;
    /// <summary>
    /// Filled only by _GetAuth, which appends the name of each ID in DeptIds that the department
    /// repository returns; IDs it does not return are skipped.
    /// </summary>
    public string DeptNames;

    /// <summary>
    /// Marks the grant as stored so later code treats it as an existing row.
    /// </summary>
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
    }
}

/// <summary>
/// Grant list keyed by a string built from the grantee, so the same grantee is held at most once.
/// </summary>
public class ESDmAuths : BOList<ESDmAuth>
{
    public bool isInheritance;  // 是否继承权限：文件层级结构

    /// <summary>
    /// Builds the key from UserOrRole: role 5 with DeptIds "3,7" gives "R|5|3,7", user 12 gives
    /// "U|12" as 1 or "M|12" as 2, and an unknown value 4 gives just "4". The same role with
    /// different DeptIds therefore stays separate, while DeptScope plays no part.
    /// </summary>
    public void Add(ESDmAuth item)
    {
        string uniKey = "";
        switch (item.UserOrRole)
        {
            case 0:
                uniKey = "R|" + item.RoleId.ToString() + "|" + item.DeptIds;
                break;
            case 1:
                uniKey = "U|" + item.UserId.ToString();
                break;
            case 2:
                uniKey = "M|" + item.UserId.ToString();
                break;
            default:
                uniKey = item.UserOrRole.ToString();
                break;
        }
        // A later item with an existing key is ignored without error, so the first one added wins.
        if (this.ContainsKey(uniKey)) return;
        this.Add(uniKey, item, item.AuthId);
    }
}

/// <summary>
/// Repository for ES_DMAUTH and the manager table; one instance is reused, which is why every
/// method resets values and filters first.
/// </summary>
internal class ESDmAuthRepo : BOSet
{

    /// <summary>
    /// Used only by _GetAuth to turn department IDs into names.
    /// </summary>
    private ESDeptRepo m_oESDeptRepo = new ESDeptRepo();
    internal ESDmAuthRepo()
    {
        Init_();
    }

    /// <summary>
    /// Declared with new, so it hides the base method and runs only when called through an
    /// ESDmAuthRepo reference; it connects the department repository to the same st so both share
    /// the transaction.
    /// </summary>
    new internal void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_oESDeptRepo.Connect(this.st);
    }

    protected override void Init_()
    {
        // Main table ES_DMAUTH, read through ES_V_DMAUTH; _GetAuth picks this table when asked for
        // that view name.
        SetMainTable("ES_DMAUTH", "ES_V_DMAUTH", "", "", "", "");
        AddFldInMain("AUTH_ID", ESDataTypes.ESDINT, "", "", 0, true, 0, false, "");
        AddFldInMain("FOLDER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("USER_OR_ROLE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("USER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("ROLE_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("DEPT_SCOPE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        // Department ID list capped at 500 characters, which limits how many IDs one grant can
        // hold.
        AddFldInMain("DEPT_IDS", ESDataTypes.ESDTEXT, "", "", 500, false, 0, false, "");
        AddFldInMain("R", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("C", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("U", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("D", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("SaveAs", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");
        AddFldInMain("OnlineR", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "");


        // Read by _GetBO but never written by _SetBO.
        AddFldInMain("ROLE_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, true, "");
        AddFldInMain("USER_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, true, "");

        // Passes the five columns to AddAk; DEPT_IDS is not among them, although ESDmAuths.Add
        // keys role grants by it.
        this.MainTable.AddAk("FOLDER_ID,USER_OR_ROLE,USER_ID,ROLE_ID,DEPT_SCOPE");

        // Manager rows per repository, written by SaveManager and read by GetManager.
        AddSubTable("ES_DMMANAGE", "ES_V_DMMANAGE", "", "", false, Enum_SaveAction.NoAction, Enum_RelaType.EnumRela_Other, "", "");
        AddFldInSub("ES_DMMANAGE", "REPOSITORY_ID", ESDataTypes.ESDINT, "", "", 0, true, 0, false, "", true);
        AddFldInSub("ES_DMMANAGE", "USER_ID", ESDataTypes.ESDINT, "", "", 0, true, 0, false, "", true);
        AddFldInSub("ES_DMMANAGE", "USER_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, true, "", true);

        // Same columns as the main table, so _GetBO can read it; GetManagerAuth reads it through
        // _GetAuth.
        AddSubTable("ES_V_DMMANAGE_FOLDER_RW", "", "", "", false, Enum_SaveAction.NoAction, Enum_RelaType.EnumRela_Other, "", "");
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "AUTH_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "FOLDER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "USER_OR_ROLE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "USER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "ROLE_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "DEPT_SCOPE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "DEPT_IDS", ESDataTypes.ESDTEXT, "", "", 500, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "R", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "C", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "U", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "D", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "SaveAs", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "OnlineR", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "ROLE_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMMANAGE_FOLDER_RW", "USER_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, false, "", true);

        // Read by GetAllOnDesign instead of the main table when inherited grants are requested.
        AddSubTable("ES_V_DMAUTH_ALL", "", "", "", false, Enum_SaveAction.NoAction, Enum_RelaType.EnumRela_Other, "", "");
        AddFldInSub("ES_V_DMAUTH_ALL", "AUTH_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "FOLDER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "USER_OR_ROLE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "USER_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "ROLE_ID", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "DEPT_SCOPE", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "DEPT_IDS", ESDataTypes.ESDTEXT, "", "", 500, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "R", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "C", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "U", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "D", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "SaveAs", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "OnlineR", ESDataTypes.ESDINT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "ROLE_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, false, "", true);
        AddFldInSub("ES_V_DMAUTH_ALL", "USER_NAME", ESDataTypes.ESDTEXT, "", "", 0, false, 0, false, "", true);
    }

    /// <summary>
    /// Left empty: conversion is done by _GetBO and _SetBO, which take an explicit row index.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes one grant into main-table row index; Save passes 0, 1, 2 and so on so that a single
    /// Add2DB inserts the whole set.
    /// </summary>
    private void _SetBO(ESDmAuth x, int index = 0)
    {
        this.MainTable.SetFldValue("AUTH_ID", x.AuthId, index);
        this.MainTable.SetFldValue("FOLDER_ID", x.FolderId, index);
        this.MainTable.SetFldValue("USER_OR_ROLE", x.UserOrRole, index);
        this.MainTable.SetFldValue("USER_ID", x.UserId, index);
        this.MainTable.SetFldValue("ROLE_ID", x.RoleId, index);
        this.MainTable.SetFldValue("DEPT_SCOPE", x.DeptScope, index);
        this.MainTable.SetFldValue("DEPT_IDS", x.DeptIds, index);
        this.MainTable.SetFldValue("R", x.R, index);
        this.MainTable.SetFldValue("C", x.C, index);
        this.MainTable.SetFldValue("U", x.U, index);
        this.MainTable.SetFldValue("D", x.D, index);
        this.MainTable.SetFldValue("SaveAs", x.SaveAs, index);
        this.MainTable.SetFldValue("OnlineR", x.OnlineR, index);
    }

    /// <summary>
    /// Fills one manager row at the given index of ES_DMMANAGE.
    /// </summary>
    private void _SetBO_Manage(int repositoryId, int userId, int index = 0)
    {
        BOTable t = this.SubTable("ES_DMMANAGE");
        t.SetFldValue("REPOSITORY_ID", repositoryId, index);
        t.SetFldValue("USER_ID", userId, index);
    }


    /// <summary>
    /// 仅从t中获取以下属性
    /// </summary>
    /// <param name="t"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    private ESDmAuth _GetBO(BOTable t, int index = 0)
    {
        // Marks the object as stored and leaves DeptNames empty; _GetAuth fills it afterwards.
        return new ESDmAuth()
        {
            ExistsInDB = true,
            AuthId = t.GetFldValue<int>("AUTH_ID", index),
            FolderId = t.GetFldValue<int>("FOLDER_ID", index),
            UserOrRole = t.GetFldValue<int>("USER_OR_ROLE", index),
            UserId = t.GetFldValue<int>("USER_ID", index),
            RoleId = t.GetFldValue<int>("ROLE_ID", index),
            DeptScope = t.GetFldValue<int>("DEPT_SCOPE", index),
            DeptIds = t.GetFldValue<string>("DEPT_IDS", index),
            R = t.GetFldValue<int>("R", index) == 1,
            C = t.GetFldValue<int>("C", index) == 1,
            U = t.GetFldValue<int>("U", index) == 1,
            D = t.GetFldValue<int>("D", index) == 1,
            SaveAs = t.GetFldValue<int>("SaveAs", index) == 1,
            OnlineR = t.GetFldValue<int>("OnlineR", index) == 1,

            RoleName = t.GetFldValue<string>("ROLE_NAME", index),
            UserName = t.GetFldValue<string>("USER_NAME", index)
        };
    }

    #region 目录管理员
    /// <summary>
    /// Replaces all managers of a repository with the comma-separated IDs in userIds; "3,8" gives
    /// row 0 for user 3 and row 1 for user 8. Null or empty input fails with resource message R1000
    /// before anything is deleted.
    /// </summary>
    internal bool SaveManager(int repositoryId, string userIds)
    {
        bool bInTrans = false;
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            if (string.IsNullOrEmpty(userIds)) { SetErr(ResourceExternal.LoadResString("R1000")); return false; }

            BOTable t = SubTable("ES_DMMANAGE");
            
            t.SetFilter("REPOSITORY_ID", repositoryId);
            // Old managers are removed before the new rows are added, inside one transaction.
            this.BeginTrans(ref bInTrans);
            if(!t.Delete()) { SetErr(t.ErrInfo); return false; }
            // Clears the delete filter and old values so Add2DB sees only the new rows.
            t.ClearValuesAndFilter();

            string[] userIdA = userIds.Split(',');
            for (int i = 0; i < userIdA.Length; i++)
            {
                // A non-numeric ID makes int.Parse throw; the catch then rolls back, so the
                // earlier delete is undone.
                _SetBO_Manage(repositoryId, int.Parse(userIdA[i]), i);
            }
            if (!t.Add2DB()) { SetErr(t.ErrInfo); return false; }
            if (!this.CommitTrans(ref bInTrans)) { return false; }
            return true;
        }
        catch (Exception ex) { SetErr(ex); this.RollbackTrans(ref bInTrans); return false; }
        finally { this.EndTrans(bInTrans); }
    }

    /// <summary>
    /// Adds USER_ID and USER_NAME of each manager row to the caller's strings through
    /// f_appItemToList, keeping IDs and names in the same order; the strings are not reset here.
    /// With no rows it returns true and leaves them as passed.
    /// </summary>
    internal bool GetManager(int repositoryId, ref string userIds, ref string userNames)
    {
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            BOTable t = SubTable("ES_DMMANAGE");
            t.SetFilter("REPOSITORY_ID", repositoryId);
            using (CLDBCommon.IESRecordset rs = t.GetRs(false, "", "", 0))
            {
                while (!rs.eof)
                {
                    Pubfunc.f_appItemToList(rs.fields["USER_ID"].ToString(), ref userIds);
                    Pubfunc.f_appItemToList(rs.fields["USER_NAME"].ToString(), ref userNames);
                    rs.MoveNext();
                }
            }
            return true;
        }
        catch (Exception ex) { SetErr(ex); return false; }
    }

    /// <summary>
    /// 仅获取节点管理员的访问权限即可
    /// </summary>
    /// <param name="folderId"></param>
    /// <returns></returns>
    internal ESDmAuths GetManagerAuth(int folderId)
    {
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            return _GetAuth(folderId, "ES_V_DMMANAGE_FOLDER_RW");
        }
        catch (Exception ex) { SetErr(ex); return null; }
    }
    #endregion 目录管理员

    /// <summary>
    /// 获取继承权限
    /// </summary>
    /// <param name="folderId"></param>
    /// <returns></returns>
    internal bool GetAllOnDesign(int folderId, bool getInheritanceAuth, ref ESDmAuths auths)
    {
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            string tName = getInheritanceAuth ? "ES_V_DMAUTH_ALL" : "ES_V_DMAUTH";
            ESDmAuths a = _GetAuth(folderId, tName);
            if(a == null) { return false; }
            if(a.Count > 0)
            {
                // Rows are appended to the caller's list through ESDmAuths.Add, which drops entries
                // whose key is already present there.
                foreach (ESDmAuth x in a) { auths.Add(x); }
            }
            return true;
        }
        catch (Exception ex) { SetErr(ex); return false; }
    }

    /// <summary>
    /// Loads a folder's rows from the named table, turns each into an ESDmAuth, then resolves
    /// department names for the whole list with one GetList call.
    /// </summary>
    private ESDmAuths _GetAuth(int folderId, string tName)
    {
        ESDmAuths a = new ESDmAuths();
        BOTable t;
        if (tName == "ES_V_DMAUTH")
        {
            t = this.MainTable;
        }
        else
        {
            t = SubTable(tName);
        }
        t.SetFilter("FOLDER_ID", folderId);
        if (!t.GetList())
        {
            SetErr(t.ErrInfo); return null;
        }
        // No rows gives an empty list, not null, so callers can tell an empty result from a
        // failure.
        if (t.RecordNum == 0)
        {
            return a;
        }
        // Collects through f_mergeSet the department IDs of rows whose DeptScope is not 0, in one
        // string for the department lookup.
        string deptIds = "";
        for (int i = 0; i < t.RecordNum; i++)
        {
            ESDmAuth x = _GetBO(t, i);
            a.Add(x);
            if (x.DeptScope != 0 && !string.IsNullOrEmpty(x.DeptIds))
            {
                Pubfunc.f_mergeSet(x.DeptIds, ref deptIds);
            }
        }

        // ## 补充：部门名
        if (!string.IsNullOrEmpty(deptIds))
        {
            ESDepts depts = m_oESDeptRepo.GetList(deptIds);
            foreach (ESDmAuth o in a)
            {
                // This pass checks only that DeptIds is set, so a row with DeptScope 0 also gets
                // names for any of its IDs that the lookup returned.
                if (!string.IsNullOrEmpty(o.DeptIds))
                {
                    string[] sIds = o.DeptIds.Split(',');
                    int xId;
                    foreach (string id in sIds)
                    {
                        xId = int.Parse(id);
                        if (depts.ContainsId(xId))
                        {
                            Pubfunc.f_appItemToList(depts.ItemById(xId).Name, ref o.DeptNames);
                        }
                    }
                }
            }
        }
        return a;
    }

    /// <summary>
    /// 保存文件夹授权
    /// </summary>
    /// <param name="folderId"></param>
    /// <param name="auths"></param>
    /// <returns></returns>
    internal bool Save(int folderId, ESDmAuths auths)
    {
        bool bInTrans = false;
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            this.BeginTrans(ref bInTrans);

            // ## 先删
            this.MainTable.SetFilter("FOLDER_ID", folderId);
            if(!this.MainTable.Delete()) { SetErr(this.MainTable.ErrInfo); return false; } 

            // ## 后增
            if (auths.Count > 0)
            {
                // Must run before _SetBO so that new grants carry their assigned AuthId when
                // written.
                GetAuthIds(ref auths);
                int i = 0;
                foreach (ESDmAuth auth in auths)
                {
                    auth.FolderId = folderId;
                    _SetBO(auth, i);
                    i++;
                }
                if (!this.MainTable.Add2DB()) { SetErr(this.MainTable.ErrInfo); return false; }
            }

            if (!this.CommitTrans(ref bInTrans)) { return false; }

            return true;
        }
        catch (Exception ex) { SetErr("Error in ESDmAuthRepo.Save: " + ex.Message); this.RollbackTrans(ref bInTrans); return false; }
        finally { this.EndTrans(bInTrans); }
    }
    /// <summary>
    /// 获取授权序列ID
    /// </summary>
    /// <param name="auths"></param>
    private void GetAuthIds(ref ESDmAuths auths)
    {
        int i = 0;
        foreach (ESDmAuth a in auths)
        {
            if (a.AuthId == 0) { i++; }
        }
        if (i == 0) { return; }
        int min = DBHelper.GetSysId(dba, CESEnum_SysId.esddm20, i);
        i = 0;
        foreach (ESDmAuth a in auths)
        {
            if (a.AuthId == 0) { a.AuthId = min + i; i++; }
        }
    }
    /// <summary>
    /// 获取文件夹访问权限
    /// </summary>
    /// <param name="x"></param>
    /// <param name="folderId"></param>
    /// <returns></returns>
    public bool GetFolderUseAuth(ref ESDmFolderUseAuth x, int folderId)
    {
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            x = new ESDmFolderUseAuth(false, false, false, false, false, false, false);
            CLDBCommon.cESParams ps = new CLDBCommon.cESParams();
            ps.SetInt(0, "USER_ID", this.st.loginInfo.userId);
            ps.SetInt(1, "FOLDER_ID", folderId);
            using (IESRecordset rs = this.dba.SelectTable("ES_V_DMFOLDER_WITHAUTH",
                "r,c,u,d,m,SaveAs,OnlineR", ps))
            {
                if (!rs.eof)
                {
                    x.r = rs.fieldsInt("r") == 1;
                    x.c = rs.fieldsInt("c") == 1;
                    x.u = rs.fieldsInt("u") == 1;
                    x.d = rs.fieldsInt("d") == 1;
                    x.m = rs.fieldsInt("m") == 1;
                    x.saveAs = rs.fieldsInt("SaveAs") == 1;
                    x.onlineR = rs.fieldsInt("OnlineR") == 1;
                }
            }
            return true;
        }
        catch (Exception ex) { SetErr(ex); return false; }
    }

    /// <summary>
    /// 获取文件夹访问权限，单PathId或者列表
    /// </summary>
    /// <param name="folders"></param>
    /// <param name="pathId"></param>
    /// <returns></returns>
    public bool GetFolderUseAuth(ref ESDmFolders folders, string pathId)
    {
        try
        {
            ClearErr();
            this.ClearValuesAndFilter();

            // The caller's list is replaced by a new one, so earlier contents are not kept.
            folders = new ESDmFolders();
            ESDmFolder x = new ESDmFolder();
            // On SQL Server PATH_ID is converted with ToString so that fieldsText can read it as
            // text.
            string sql = string.Format("select FOLDER_ID,{0},r,c,u,d,m,SaveAs,OnlineR from ES_V_DMFOLDER_WITHAUTH where USER_ID = {1}",
                this.st.dbmsType == DBMSTypes.SQLServer ? "PATH_ID.ToString() as PATH_ID" : "PATH_ID",
                this.st.loginInfo.userId);
            if (!string.IsNullOrEmpty(pathId))
            {
                // Doubles each single quote, as a SQL string literal needs for an embedded quote.
                string safePathId = pathId.Replace("'", "''");
                if (this.st.dbmsType == DBMSTypes.SQLServer)
                {
                    sql += " and PATH_ID.IsDescendantOf(hierarchyid::Parse('" + safePathId + "')) = 1";
                }
                else
                {
                    sql += " and PATH_ID like '" + safePathId + "%'";
                }
            }
            using (IESRecordset rs = this.dba.ExecQuery(sql))
            {
                if (!rs.eof)
                {
                    while (!rs.eof)
                    {
                        // A new object for each row, since each is stored in the list by
                        // reference.
                        x = new ESDmFolder();
                        x.FolderId = rs.fieldsInt("FOLDER_ID");
                        x.PathId = rs.fieldsText("PATH_ID");
                        x.UseAuth.r = rs.fieldsInt("r") == 1;
                        x.UseAuth.c = rs.fieldsInt("c") == 1;
                        x.UseAuth.u = rs.fieldsInt("u") == 1;
                        x.UseAuth.d = rs.fieldsInt("d") == 1;
                        x.UseAuth.m = rs.fieldsInt("m") == 1;
                        x.UseAuth.saveAs = rs.fieldsInt("SaveAs") == 1;
                        x.UseAuth.onlineR = rs.fieldsInt("OnlineR") == 1;

                        // Keyed by the folder ID as a string.
                        folders.Add(x.FolderId.ToString(), x, x.FolderId);
                        rs.MoveNext();
                    }
                }
            }
            return true;
        }
        catch (Exception ex) { SetErr(ex); return false; }
    }
}
