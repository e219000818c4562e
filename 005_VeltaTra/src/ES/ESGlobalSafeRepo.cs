using System;
using System.Linq;
using CLDBCommon;

/// <summary>
/// Password and login rules of a database.
/// </summary>
public class CESType_LoginRule
{
    public int PwdMinLen, PwdMaxDay, PwdCycle, ErrTimesAllowed, SleepMinutes;
    public bool PwdCaseMixed, PwdNumCharMixed, PwdHasSpecialChar, ResetPwdBySMS, ChgPwdAtFstLogin, PwdExpNotLogin, AwakeAutomatically;
    public CESError ErrInfo = new CESError();

    private const int cstErrStart = (int)CESEnum_CustomErrStart.ErrGlobalSafe;

    /// <summary>Whether pwd keeps the rules; the first broken rule is left in ErrInfo.</summary>
    public bool CheckLoginPwd(string pwd)
    {
        ErrInfo.Reset();
        pwd = pwd ?? "";
        string msg = null;
        if (PwdMinLen > 0 && pwd.Length < PwdMinLen) msg = ResourceExternal.ErrMsg(cstErrStart + 10, PwdMinLen.ToString());
        else if (PwdCaseMixed && !(pwd.Any(char.IsUpper) && pwd.Any(char.IsLower))) msg = ResourceExternal.ErrMsg(cstErrStart + 11);
        else if (PwdNumCharMixed && !(pwd.Any(char.IsDigit) && pwd.Any(char.IsLetter))) msg = ResourceExternal.ErrMsg(cstErrStart + 12);
        else if (PwdHasSpecialChar && pwd.All(char.IsLetterOrDigit)) msg = ResourceExternal.ErrMsg(cstErrStart + 13);
        if (msg == null) return true;
        ErrInfo.SetError(cstErrStart + 1, msg);
        return false;
    }

    /// <summary>The rules in force, one text each, as CheckLoginPwd reports them.</summary>
    public string GetPwdRuleTip()
    {
        string tip = "";
        if (PwdMinLen > 0) Pubfunc.f_appItemToList(ResourceExternal.ErrMsg(cstErrStart + 10, PwdMinLen.ToString()), ref tip, ";");
        if (PwdCaseMixed) Pubfunc.f_appItemToList(ResourceExternal.ErrMsg(cstErrStart + 11), ref tip, ";");
        if (PwdNumCharMixed) Pubfunc.f_appItemToList(ResourceExternal.ErrMsg(cstErrStart + 12), ref tip, ";");
        if (PwdHasSpecialChar) Pubfunc.f_appItemToList(ResourceExternal.ErrMsg(cstErrStart + 13), ref tip, ";");
        return tip;
    }
}

/// <summary>
/// Who may read/write and design which objects.
/// Scopes: RWScope 0 all, 1 by department (RWDeptSet) and role (RWRoleSet); DgnScope 0 all, 1 administrators, 2 by department (DgnDeptSet).
/// </summary>
public class CESType_AclRule
{
    public int RWScope, RWDeptSet, RWRoleSet, DgnScope, DgnDeptSet, DgnRoleSet;
    public bool ExcludeAdmin, RWHasDesignAuth;
    public string DesignAllUserIds = "", DesignAllViewUserIds = "", DesignAllApiUserIds = "";
}

/// <summary>
/// The global safety settings of a database: the single row of ES_GlobalSafe (id 1).
/// </summary>
public class ESGlobalSafeRepo : BOSet
{
    private const int cstErrStart = (int)CESEnum_CustomErrStart.ErrGlobalSafe;

    public ESGlobalSafeRepo() : base()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_GlobalSafe", "", "", "", "", "");
        AddFldInMain("Id", ESDataTypes.Int32, "", "", 0, true);
        foreach (string f in new[] { "PwdMinLen", "PwdMaxDay", "PwdCaseMixed", "PwdNumCharMixed", "PwdHasSpecialChar", "PwdCycle", "ChgPwdAtFstLogin",
            "ResetPwdBySMS", "ErrTimesAllowed", "PwdExpNotLogin", "AwakeAutomatically", "LoginSleepMn",
            "AssRWScope", "AssRWDeptSet", "AssRWRoleSet", "AssDgnScope", "AssDgnDeptSet", "AssDgnRoleSet", "AssExcludeAdmin", "AssRWHasDesignAuth" })
        {
            AddFldInMain(f, ESDataTypes.Int32);
        }
        AddFldInMain("DesignAllUserIds", ESDataTypes.String, "", "", 4000);
        AddFldInMain("DesignAllViewUserIds", ESDataTypes.String, "", "", 4000);
        AddFldInMain("DesignAllApiUserIds", ESDataTypes.String, "", "", 4000);
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    private int I(string fld) => MainTable.GetFldValue<int>(fld, 0);

    private bool _GetOne()
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("Id", 1);
        if (!GetOne(false, "", "", true, false)) return false;
        if (MainTable.RecordNum == 0)
        {
            SetErr(cstErrStart + 3);
            return false;
        }
        return true;
    }

    private bool _Save(string flds)
    {
        bool bIsBegTran = false;
        try
        {
            BeginTrans(ref bIsBegTran);
            MainTable.SetFldValue("Id", 1, 1, 0);
            if (!MainTable.Update2DB(0, "Id", flds)) return false;
            return CommitTrans(ref bIsBegTran);
        }
        catch (Exception e)
        {
            SetErr(cstErrStart + 4, CESEnum_ErrType.Undefined, e.Message);
            return false;
        }
        finally
        {
            EndTrans(bIsBegTran);
        }
    }

    public CESType_LoginRule GetLoginRule()
    {
        if (!_GetOne()) return null;
        return new CESType_LoginRule
        {
            PwdMinLen = I("PwdMinLen"), PwdMaxDay = I("PwdMaxDay"), PwdCaseMixed = I("PwdCaseMixed") == 1, PwdNumCharMixed = I("PwdNumCharMixed") == 1,
            PwdHasSpecialChar = I("PwdHasSpecialChar") == 1, PwdCycle = I("PwdCycle"), ChgPwdAtFstLogin = I("ChgPwdAtFstLogin") == 1,
            ResetPwdBySMS = I("ResetPwdBySMS") == 1, ErrTimesAllowed = I("ErrTimesAllowed"), PwdExpNotLogin = I("PwdExpNotLogin") == 1,
            AwakeAutomatically = I("AwakeAutomatically") == 1, SleepMinutes = I("LoginSleepMn")
        };
    }

    public bool SetLoginRule(CESType_LoginRule r)
    {
        ClearValuesAndFilter();
        MainTable.SetFldValue("PwdMinLen", r.PwdMinLen);
        MainTable.SetFldValue("PwdMaxDay", r.PwdMaxDay);
        MainTable.SetFldValue("PwdCaseMixed", r.PwdCaseMixed ? 1 : 0);
        MainTable.SetFldValue("PwdNumCharMixed", r.PwdNumCharMixed ? 1 : 0);
        MainTable.SetFldValue("PwdHasSpecialChar", r.PwdHasSpecialChar ? 1 : 0);
        MainTable.SetFldValue("PwdCycle", r.PwdCycle);
        MainTable.SetFldValue("ChgPwdAtFstLogin", r.ChgPwdAtFstLogin ? 1 : 0);
        MainTable.SetFldValue("ResetPwdBySMS", r.ResetPwdBySMS ? 1 : 0);
        MainTable.SetFldValue("ErrTimesAllowed", r.ErrTimesAllowed);
        MainTable.SetFldValue("PwdExpNotLogin", r.PwdExpNotLogin ? 1 : 0);
        MainTable.SetFldValue("AwakeAutomatically", r.AwakeAutomatically ? 1 : 0);
        MainTable.SetFldValue("LoginSleepMn", r.SleepMinutes);
        return _Save("PwdMinLen,PwdMaxDay,PwdCaseMixed,PwdNumCharMixed,PwdHasSpecialChar,PwdCycle,ChgPwdAtFstLogin,ResetPwdBySMS,ErrTimesAllowed,PwdExpNotLogin,AwakeAutomatically,LoginSleepMn");
    }

    public CESType_AclRule GetAclRule()
    {
        if (!_GetOne()) return null;
        return new CESType_AclRule
        {
            RWScope = I("AssRWScope"), RWDeptSet = I("AssRWDeptSet"), RWRoleSet = I("AssRWRoleSet"), DgnScope = I("AssDgnScope"),
            DgnDeptSet = I("AssDgnDeptSet"), DgnRoleSet = I("AssDgnRoleSet"), ExcludeAdmin = I("AssExcludeAdmin") == 1,
            RWHasDesignAuth = I("AssRWHasDesignAuth") == 1,
            DesignAllUserIds = MainTable.GetFldValue<string>("DesignAllUserIds", 0) ?? "",
            DesignAllViewUserIds = MainTable.GetFldValue<string>("DesignAllViewUserIds", 0) ?? "",
            DesignAllApiUserIds = MainTable.GetFldValue<string>("DesignAllApiUserIds", 0) ?? ""
        };
    }

    public bool SetAclRule(CESType_AclRule r)
    {
        ClearValuesAndFilter();
        MainTable.SetFldValue("AssRWScope", r.RWScope);
        MainTable.SetFldValue("AssRWDeptSet", r.RWDeptSet);
        MainTable.SetFldValue("AssRWRoleSet", r.RWRoleSet);
        MainTable.SetFldValue("AssDgnScope", r.DgnScope);
        MainTable.SetFldValue("AssDgnDeptSet", r.DgnDeptSet);
        MainTable.SetFldValue("AssDgnRoleSet", r.DgnRoleSet);
        MainTable.SetFldValue("AssExcludeAdmin", r.ExcludeAdmin ? 1 : 0);
        MainTable.SetFldValue("AssRWHasDesignAuth", r.RWHasDesignAuth ? 1 : 0);
        MainTable.SetFldValue("DesignAllUserIds", r.DesignAllUserIds ?? "");
        MainTable.SetFldValue("DesignAllViewUserIds", r.DesignAllViewUserIds ?? "");
        MainTable.SetFldValue("DesignAllApiUserIds", r.DesignAllApiUserIds ?? "");
        return _Save("AssRWScope,AssRWDeptSet,AssRWRoleSet,AssDgnScope,AssDgnDeptSet,AssDgnRoleSet,AssExcludeAdmin,AssRWHasDesignAuth,DesignAllUserIds,DesignAllViewUserIds,DesignAllApiUserIds");
    }
}
