/*
 * Maps department records between the ES_Dept main table and ESDept objects and persists them,
 * together with linked sub-tables for admins, jobs, users, roles, manager descriptions and
 * application links, and a separate per-department table of up to 50 additional-property columns.
 * Init_ declares the schema once from the constructor. GetBO_/_GetBO and SetBO_/_SetBO copy values
 * between main-table rows and the m_oPureObj field, which reads and writes share. Saves and
 * deletes run between BeginTrans/CommitTrans and an EndTrans in finally, and saves end by calling
 * the ES_p_AdjustDeptPath procedure in DBMS-specific syntax. The SyncGlobal methods copy
 * departments and users from the ESSystem database into application databases, pairing rows
 * through LinkId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;
using System.Diagnostics.Tracing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CLDBCommon;
using Newtonsoft.Json;
using NPOI.HPSF;
using NPOI.XSSF.UserModel;
using System.Linq.Expressions;
using System.Net.Sockets;
using NPOI.POIFS.Crypt;
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;
using System.DirectoryServices.Protocols;

/// <summary>
/// Department repository built on BOSet: the schema set up in Init_ drives the generic Add, Update,
/// Delete, GetOne and GetList calls used throughout.
/// </summary>
public class ESDeptRepo : BOSet
{
    #region 常量、属性

    //自本地化错误代码前缀
    private enum ErrCode
    {
        /// <summary>
        /// Codes are passed to SetErr and to the restrict foreign keys in Init_, so a failed lookup
        /// or a blocked delete reports which case stopped it.
        /// </summary>
        dept_not_found = 1001,
        can_not_delete_bcz_sub_exists = 1007,
        can_not_delete_bcz_user_exists = 1008,
        can_not_delete_bcz_use_to_define_super_role = 1009,
        can_not_delete_bcz_userMgr_exists = 1011,
        Undefined = -1
    }

    private const Int32 cstErrStart = 1000;

    

    // MyObj属性
    private ESDept m_oPureObj = new ESDept();
    /// <summary>
    /// Returns the object last loaded by GetOne or last passed to Save or CheckUnique; each of
    /// those calls replaces the field, not the object it held before.
    /// </summary>
    public ESDept MyObj
    {
        get { return this.m_oPureObj; }
    }

    #endregion 常量、属性
    #region 初始化方法

    protected override void Init_()
    {
        // _SetBO writes only DeptId, DeptNo, DeptName, SuperId, DispName, IsOrg, IsOuter, OrdNum
        // and LinkId; Path, SuperNo, FullName, SuperFullName and Level are only read back by
        // _GetBO, and Save calls ES_p_AdjustDeptPath after every write.
        this.SetMainTable("ES_Dept", "ES_v_Dept", GetDisplayName(Enum_DispName.ES_Dept));
        // DeptId is the integer key; Save draws new values for it from DBHelper.GetSysId with the
        // same SysIdDeptId sequence named here.
        this.AddFldInMain("DeptId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdDeptId);
        this.AddFldInMain("DeptNo", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_no), "", 200);
        this.AddFldInMain("DeptName", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_name), "", 50);
        // SuperId points at another department's DeptId, and the error code passed along ties
        // child departments to the "sub exists" case when a parent is deleted.
        this.AddFldInMain("SuperId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "DeptId", (Int32)ErrCode.can_not_delete_bcz_sub_exists);
        this.AddFldInMain("SuperNo", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_superNo), "", 20, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Path", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("DispName", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_name), "", 200);
        this.AddFldInMain("FullName", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_fullName), "", 500, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IsOrg", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.dept_isOrg));
        this.AddFldInMain("IsOuter", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.dept_isOuter));
        this.AddFldInMain("OrdNum", ESDataTypes.Int);
        this.AddFldInMain("SuperFullName", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.dept_superFullName), "", 500, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Level", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("UpdTime", ESDataTypes.DateTime);
        this.AddFldInMain("LinkId", ESDataTypes.Int);

        // Two alternate keys back CheckUnique: DeptNo must be unique on its own, and DeptName only
        // within one SuperId, so two "Sales" departments under different parents pass while two
        // under the same parent fail.
        this.MainTable.AddAk("DeptNo");
        this.MainTable.AddAk("DeptName,SuperId");

        // Admin links, one row per (DeptId, UserId); SetAdmin replaces these rows and GetAdmin
        // reads them back as a comma list.
        this.AddSubTable("ES_DeptAdmin", "ES_v_DeptAdmin");
        this.AddFldInSub("ES_DeptAdmin", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DeptAdmin", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DeptAdmin", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFk("ES_DeptAdmin", "DeptId", "DeptId");

        this.AddSubTable("ES_Job");
        this.AddFldInSub("ES_Job", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_Job", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // Job rows follow their department and are deleted with it because of the cascade action.
        this.AddFk("ES_Job", "DeptId", "DeptId", BOSet.Enum_DelAction.cascade);

        this.AddSubTable("ES_User");
        this.AddFldInSub("ES_User", "UserName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        this.AddFldInSub("ES_User", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // Restrict key: while any ES_User row still carries this DeptId, deleting the department
        // fails with error code 1008.
        AddRestrictFk("ES_User", (int)ErrCode.can_not_delete_bcz_user_exists, "DeptId", "DeptId");

        this.AddSubTable("ES_Role", "", GetDisplayName(Enum_DispName.ES_Role));
        this.AddFldInSub("ES_Role", "RoleName", ESDataTypes.VarChar, this.GetDisplayName(Enum_DispName.role_name), "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        this.AddFldInSub("ES_Role", "SuperDeptId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.role_superDeptId), "", 0, false, CESEnum_SysId.none, false, "", true);
        // A department named as SuperDeptId of a role cannot be deleted; the restrict key reports
        // code 1009.
        AddRestrictFk("ES_Role", (int)ErrCode.can_not_delete_bcz_use_to_define_super_role, "DeptId", "SuperDeptId");

        this.AddSubTable("ES_v_UserMgrDesc", "", GetDisplayName(Enum_DispName.ES_UserMgr));
        this.AddFldInSub("ES_v_UserMgrDesc", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_v_UserMgrDesc", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_v_UserMgrDesc", "UserName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        this.AddFldInSub("ES_v_UserMgrDesc", "RoleName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_v_UserMgrDesc", "DeptName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        this.AddFldInSub("ES_v_UserMgrDesc", "MgrName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // Manager-description rows also block deletion, reported as code 1011.
        AddRestrictFk("ES_v_UserMgrDesc", (int)ErrCode.can_not_delete_bcz_userMgr_exists, "DeptId", "DeptId");

        // ES_AclDept and ES_UserRole_Dept rows are cascaded on delete; ES_UserRole is linked
        // through its DeptIds column with AddActualFk instead.
        this.AddFk("ES_AclDept", "DeptId", "DeptId", BOSet.Enum_DelAction.cascade);
        this.AddActualFk("ES_UserRole", "DeptId", "DeptIds");
        this.AddFk("ES_UserRole_Dept", "DeptId", "DeptId", BOSet.Enum_DelAction.cascade);
        // Department-to-application links; GetDeptAppList, SaveDeptApp and DelDeptApp connect this
        // sub-table to the ESSystem database before use.
        this.AddSubTable("ES_DeptApp");
        this.AddFldInSub("ES_DeptApp", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DeptApp", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);

        // Additional-property rows are cascaded with the department; their columns are declared
        // separately in GetAddPropTable.
        this.AddFk("ES_DeptAddProp", "DeptId", "DeptId", BOSet.Enum_DelAction.cascade);
    }

    protected override void GetBO_()
    {
        // Reads row 0 of the main table into a new ESDept and makes it the current object.
        m_oPureObj = _GetBO();
    }
    /// <summary>
    /// Builds an ESDept from one main-table row. IsOrg and IsOuter are stored as integers and
    /// become true only for exactly 1, so 0 or 2 both give false. ExistsInDB is set so that a later
    /// Save of this object takes the Update branch.
    /// </summary>
    ESDept _GetBO(Int32 index = 0)
    {
        ESDept x = new ESDept
        {
            Id = this.MainTable.GetFldValue<int>("DeptId", index),
            No = this.MainTable.GetFldValue<string>("DeptNo", index),
            Name = this.MainTable.GetFldValue<string>("DeptName", index),
            FullName = this.MainTable.GetFldValue<string>("FullName", index),
            DispName = this.MainTable.GetFldValue<string>("DispName", index),
            Path = this.MainTable.GetFldValue<string>("Path", index),
            SuperId = this.MainTable.GetFldValue<int>("SuperId", index),
            SuperNo = this.MainTable.GetFldValue<string>("SuperNo", index),
            SuperFullName = this.MainTable.GetFldValue<string>("SuperFullName", index),
            IsOrg = this.MainTable.GetFldValue<int>("IsOrg", index) == 1,
            IsOuter = this.MainTable.GetFldValue<int>("IsOuter", index) == 1,
            OrdNum = this.MainTable.GetFldValue<int>("OrdNum", index),
            LinkId = this.MainTable.GetFldValue<int>("LinkId", index),
            Level = this.MainTable.GetFldValue<int>("Level", index),
            ExistsInDB = true
        };
        // The _0 copies keep the key values as loaded; _SetBO passes them to SetFldValue as the
        // prior values next to the current ones, so a renamed or moved department still carries
        // its loaded DeptNo, DeptName and SuperId.
        x.Id_0 = x.Id;
        x.No_0 = x.No;
        x.Name_0 = x.Name;
        x.SuperId_0 = x.SuperId;
        return x;
    }

    protected override void SetBO_()
    {
        _SetBO(m_oPureObj);
    }
    /// <summary>
    /// Writes one ESDept into main-table row index; fields not listed here, such as AddProp, are
    /// not written, and SetAddProp handles AddProp separately.
    /// </summary>
    void _SetBO(ESDept x, Int32 index = 0)
    {
        // Clearing first keeps values left over from an earlier load or save out of the row being
        // written.
        this.ClearValues();
        this.MainTable.SetFldValue("DeptId", x.Id, x.Id_0, index);
        this.MainTable.SetFldValue("DeptNo", x.No, x.No_0, index);
        this.MainTable.SetFldValue("DeptName", x.Name, x.Name_0, index);
        this.MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, index);

        this.MainTable.SetFldValue("DispName", x.DispName, index);
        // Booleans go back as 1/0, matching the == 1 test in _GetBO.
        this.MainTable.SetFldValue("IsOrg", x.IsOrg ? 1 : 0, index);
        this.MainTable.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, index);
        this.MainTable.SetFldValue("OrdNum", x.OrdNum, index);
        this.MainTable.SetFldValue("LinkId", x.LinkId, index);
    }

    #endregion 初始化方法
    #region 构造、析构

    /// <summary>
    /// The schema is registered once per instance, so every repository object can be used right
    /// after construction and Connect.
    /// </summary>
    public ESDeptRepo() { Init_(); }
    #endregion
    #region Save(:DevPub)

    /// <summary>
    /// Saves one department: it inserts when Id is 0 or ExistsInDB is false and updates otherwise,
    /// writes additional properties when settings are given, calls the path procedure and commits.
    /// It returns false on any failed step, leaving the commit undone, and calls x.AfterSave_ only
    /// after a successful commit.
    /// </summary>
    public bool Save(ESDept x, IDBAccessor dba = null, ESAddPropSettings addPropSettings = null)
    {

        bool bTrans = false;
        try
        {
            m_oPureObj = x;
            SetBO_();
            // With a caller's accessor the save joins that transaction; BeginTrans reports through
            // bTrans whether this call opened its own transaction, and the same flag goes to
            // EndTrans in finally.
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref bTrans);
            // isNew is taken before the new id is written back into the object, so SetAddProp
            // still picks Add2DB for a new department even though Id is non-zero by then.
            bool isNew = m_oPureObj.Id == 0 || !m_oPureObj.ExistsInDB;
            bool ret = false;
            Int32 iSysId = 0;
            // A non-zero Id with ExistsInDB false is inserted under that id; no sequence value is
            // drawn and iSysId stays 0.
            if (m_oPureObj.Id == 0 || !m_oPureObj.ExistsInDB)
            {
                if (m_oPureObj.Id == 0)
                {
                    iSysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDeptId);
                    SetMainFldValue("DeptId", iSysId);
                    // The database name is compared lower-cased, so any casing of "essystem"
                    // counts; there LinkId is set to the department's own new id.
                    if (st.db.ToLower() == "essystem")
                    {
                        SetMainFldValue("LinkId", iSysId);
                    }

                }
                ret = Add();

                // Outside the ESSystem database the add is logged with messages fetched by code
                // through GetErrMsg and filled with the department name.
                if (st.db.ToLower() != "essystem")
                {
                    DBHelper.LogAction(new ESLogItem(GetErrMsg(1003), GetErrMsg(1017, new[] { x.Name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                }
                if (ret && iSysId != 0)
                {
                    // On success the object gets its new id, which SetAddProp and the path
                    // procedure below need; a supplied id stays.
                    m_oPureObj.Id = iSysId;
                }
            }
            else
            {
                // Update uses the row written by _SetBO, including the _0 prior key values.
                ret = Update();

                if (st.db.ToLower() != "essystem")
                {
                    DBHelper.LogAction(new ESLogItem(GetErrMsg(1005), GetErrMsg(1018, new[] { x.Name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                }
            }
            // Returning here skips CommitTrans; the finally block still runs EndTrans with the
            // bTrans flag.
            if (!ret)
            {
                return false;
            }
            if (addPropSettings != null)
            {
                ret = SetAddProp(x.AddProp, m_oPureObj.Id, addPropSettings, isNew, dba);
                if (!ret)
                {
                    return false;
                }
            }
            // The procedure receives the saved department's id and "-" as its text parameter.
            cESParams theParams = new cESParams();
            theParams.SetInt(0, "id", m_oPureObj.Id);
            theParams.SetText(1, "splitChar", "-");
            // Call syntax differs by DBMS: plain "exec" with bare placeholders by default, "exec"
            // with parenthesised arguments for DM, and "call" for MySQL.
            string sql = "exec ES_p_AdjustDeptPath ?,?";
            if (m_oDba.DBMSType == DBMSTypes.DM)
            {
                sql = "exec ES_p_AdjustDeptPath (?,?)";
            }
            else if (m_oDba.DBMSType == DBMSTypes.MySql)
            {
                sql = "call ES_p_AdjustDeptPath (?,?)";
            }
            m_oDba.ExecSql(ref sql, theParams);
            ret = CommitTrans(ref bTrans);

            if (ret && m_oPureObj.Id == 0)
            {
                m_oPureObj.Id = iSysId;
                m_oPureObj.LinkId = iSysId;
            }
            if (ret)
            {
                // x is the same object as m_oPureObj (assigned at the top), so AfterSave_ runs on
                // the object whose Id was just filled in.
                x.AfterSave_();
            }
            return ret;
        }
        catch (Exception e)
        {
            // Exceptions are stored with SetErr and turned into false; callers read the error from
            // the repository.
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Saves a whole collection in one transaction: each entry except "_root" is inserted or
    /// updated, new ids are written back into the entries, and the first failure returns false
    /// without committing. The path procedure then runs once with id 0. Neither add-property rows,
    /// log entries nor AfterSave_ are handled here.
    /// </summary>
    public bool Save(ESDepts depts)
    {
        ClearErr();
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            bool ret = false;
            Int32 iSysId = 0;
            for (int i = 0; i < depts.Count; i++)
            {
                // Values and filters are cleared for every entry so nothing from the previous
                // department reaches the next Add or Update.
                ClearValuesAndFilter();
                var dept = depts.Item(i);
                // The entry numbered "_root" is never written by this method.
                if (dept.No == "_root")
                {
                    continue;
                }
                _SetBO(dept);
                if (dept.Id == 0 || !dept.ExistsInDB)
                {
                    if (dept.Id == 0)
                    {
                        iSysId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDeptId);
                        SetMainFldValue("DeptId", iSysId);
                        // The new id is written back into the collection entry right away, before
                        // Add, so callers see it even if a later entry fails.
                        dept.Id = iSysId;
                    }
                    ret = Add();
                }
                else
                {
                    ret = Update();
                }
                if (!ret)
                {
                    return false;
                }
            }
            string sql = "exec ES_p_AdjustDeptPath ?,?";
            if (m_oDba.DBMSType == DBMSTypes.DM)
            {
                sql = "exec ES_p_AdjustDeptPath (?,?)";
            }
            else if (m_oDba.DBMSType == DBMSTypes.MySql)
            {
                sql = "call ES_p_AdjustDeptPath (?,?)";
            }
            var theParams = new cESParams();
            // Unlike the single-object Save, the procedure receives 0 instead of one department's
            // id.
            theParams.SetInt(0, "id", 0);
            theParams.SetText(1, "splitChar", "-");
            m_oDba.ExecSql(ref sql, theParams);
            ret = CommitTrans(ref bTrans);
            return ret;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 设置附加信息表, 包括附加信息图片关联关系表, Excel Server用.
    private bool SetAddProp(CESType_DeptAddProp x, Int32 deptId, ESAddPropSettings settings, bool isNew, IDBAccessor dba = null)
    {
        bool bTrans = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref bTrans);
            Int32 index = 0;
            string sFn = "";
            var fldName = "DeptId";
            object oVal = null;
            ESAddPropSetting curSetting = null;

            List<CESType_PicOrLinkInfo> picInfos = new List<CESType_PicOrLinkInfo>();
            CESType_PicOrLinkInfo picInfo = new CESType_PicOrLinkInfo();
            string newFn = "";
            string ext = "";
            bool picExist = false;
            // fldName starts as "DeptId" and GetAddPropTable appends every configured column plus
            // UpdTime; that list is then handed to Add2DB or Update2DB.
            var addPropTb = GetAddPropTable(settings, ref fldName);
            addPropTb.SetFldValue("DeptId", deptId, deptId, index);
            for (int i = 1; i <= 50; i++)
            {

                // Column names are zero-padded to two digits: i = 5 gives "APF05", i = 12 gives
                // "APF12".
                sFn = "APF" + i.ToString().PadLeft(2, '0');
                picExist = true;
                oVal = x.List[sFn];
                curSetting = settings.FindByRealName(sFn);
                if (curSetting != null && curSetting.BaseType == CESEnum_BaseType.esBaseTypePic)
                {
                    picInfo = new CESType_PicOrLinkInfo();
                    if (oVal == null)
                    {
                        picInfo.no = "";
                    }
                    else
                    {
                        if (!File.Exists(oVal.ToString()))
                        {
                            picExist = false;
                        }
                        else
                        {
                            // A fresh picture number is drawn from the SysIdPicNo sequence for
                            // each picture column that holds an existing file.
                            picInfo.no = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo);
                            newFn = GetPureFileName(oVal.ToString(), ref ext);
                            picInfo.fileName = newFn;
                            picInfo.sourcePath = oVal.ToString();
                            picInfo.fileType = GetFileExtend(newFn);

                        }
                    }
                    if (picExist)
                    {
                        // The record id joins department and column, e.g. department 42 and column
                        // APF03 give "42_APF03"; sheet, row and column stay 0.
                        picInfo.rcId = deptId + "_" + sFn;
                        picInfo.rtfId = curSetting.Id;
                        picInfo.sh = 0;
                        picInfo.r = 0;
                        picInfo.c = 0;
                        picInfo.useFor = CESEnum_CasePicUseFor.addProp;
                        picInfos.Add(picInfo);
                        // From here on the column value is the picture number (or "" for a null
                        // value), not the original file path.
                        oVal = picInfo.no;
                    }
                }
                addPropTb.SetFldValue(sFn, oVal, index);
            }

            // Pictures go through ESCasePic, which joins the same accessor, so they commit or roll
            // back with the property row.
            SaveAddProp_Pic(picInfos);
            bool ret = false;
            if (isNew)
            {
                // A new department gets an insert; otherwise the row is updated by DeptId, both
                // limited to the columns in fldName.
                ret = addPropTb.Add2DB(-1, fldName);
            }
            else
            {
                ret = addPropTb.Update2DB(-1, "DeptId", fldName);
            }
            if (!ret)
            {
                SetErr(addPropTb.ErrInfo);
                return false;
            }

            return CommitTrans(ref bTrans);

        }
        catch (Exception e)
        {
            SetErr("Error in Dept.SetAddProp: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// e.g. m_oDept.AddProp.User_Select21='P1' 则getOne输出的oAddProp.User_Select21='no,fileName,canDel,fileAddr,ukey'
    /// 需求8531
    internal BOTable GetAddPropTable(ESAddPropSettings settings, ref string useFlds)
    {
        BOTable addPropTb = new BOTable();
        addPropTb.Connect(m_oConnState);
        addPropTb.SetTableName("ES_DeptAddProp");
        addPropTb.AddField("DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
        var index = 0;
        string flName = "";
        ESAddPropSetting curSetting = null;
        for (index = 1; index <= 50; index++)
        {
            flName = "APF" + index.ToString().PadLeft(2, '0');
            curSetting = settings.FindByRealName(flName);
            if (curSetting == null)
            {
                addPropTb.AddField(flName, DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeString, 0, 0), "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            }
            else
            {
                addPropTb.AddField(flName, DBHelper.BaseType2DataType(curSetting.BaseType, 0, curSetting.D), "", "", curSetting.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
                f_appItemToList(flName, ref useFlds);
            }
        }
        addPropTb.AddField("UpdTime", DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeDate, 0, 0), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
        f_appItemToList("UpdTime", ref useFlds);
        return addPropTb;
    }

    /// <summary>
    /// Loads one department's additional properties. Settings are read through a new
    /// ESAddPropSettingRepo to declare the table, the row is fetched by DeptId, and all 50 APF
    /// values go into List under their column names, whether or not a setting exists for them.
    /// </summary>
    private CESType_DeptAddProp GetAddProp(int deptId)
    {
        //获得附加信息表的附加属性设置，并刷新实际表结构
        ESAddPropSettingRepo repo = new ESAddPropSettingRepo();
        repo.Connect(st, "", "");
        Int32 iDataRecords = 0;
        var settings = repo.GetAll(ref iDataRecords);
        string sUseFlds = "";
        var addPropTb = GetAddPropTable(settings, ref sUseFlds);
        addPropTb.SetFilter("DeptId", deptId);

        addPropTb.GetOne();
        int index = 0;
        string flName = "";
        CESType_DeptAddProp addProp = new CESType_DeptAddProp();
        addProp.DeptId = addPropTb.GetFldValue<int>("DeptId", index);
        index = 1;
        for (; index <= 50; index++)
        {
            flName = "APF" + index.ToString().PadLeft(2, '0');
            addProp.List.Add(flName, addPropTb.GetFldValue<object>(flName, 0));
        }
        return addProp;
    }
    /// <summary>
    /// ExcelClient.GetDeptList用.
    public Dictionary<int, CESType_DeptAddProp> GetDeptsAddProp(string deptIds, ESAddPropSettings settings)
    {
        string sUseFlds = "";
        var addPropTb = GetAddPropTable(settings, ref sUseFlds);

        if (string.IsNullOrEmpty(deptIds))
        {
            return null;
        }
        var idArray = deptIds.Split(',');
        // The first id sets the filter and the others are added to it, so "3,5,9" selects DeptId
        // 3, 5 and 9.
        addPropTb.SetFilter("DeptId", idArray[0]);
        for (int i = 1; i < idArray.Length; i++)
        {
            addPropTb.AddValue2Filter("DeptId", idArray[i]);
        }
        addPropTb.GetList(); ;
        var addProps = new Dictionary<int, CESType_DeptAddProp>();
        if (!string.IsNullOrEmpty(sUseFlds))
        {
            CESType_DeptAddProp addProp;
            var flNames = sUseFlds.Split(',');
            ESAddPropSetting curSetting = null;
            object val;
            ESCasePic pics = new ESCasePic();
            pics.Connect(m_oDba);
            for (int i = 0; i < addPropTb.RecordNum; i++)
            {
                addProp = new CESType_DeptAddProp();
                addProp.DeptId = addPropTb.GetFldValue<int>("DeptId", i);
                for (int j = 0; j < flNames.Length; j++)
                {
                    // UpdTime is in the field list but has no setting, so it is skipped before
                    // FindByRealName.
                    if (flNames[j].ToLower() == "updtime")
                    {
                        continue;
                    }
                    curSetting = settings.FindByRealName(flNames[j]);
                    if (curSetting.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        var no = addPropTb.GetFldValue<string>(flNames[j], i);
                        if (!string.IsNullOrEmpty(no))
                        {
                            no = pics.GetPicFile(no);
                        }
                        addProp.List.Add(curSetting.Name, no);
                    }
                    else
                    {
                        addProp.List.Add(curSetting.Name, addPropTb.GetFldValue<object>(flNames[j], i));
                    }
                }
                // Each DeptId may appear once; a second row with the same id would make
                // Dictionary.Add throw.
                addProps.Add(addProp.DeptId, addProp);
            }
        }
        return addProps;
    }
    /// <summary>
    /// 保存附加信息的附加属性图片
    /// </summary>
    /// <returns></returns>
    private bool SaveAddProp_Pic(List<CESType_PicOrLinkInfo> infos)
    {
        ESCasePic pics = new ESCasePic();
        pics.Connect(m_oConnState);
        pics.JoinTrans(m_oDba);
        pics.GetNFSInfo();
        return pics.SaveAddPropPics(infos);
    }

    #endregion
    #region Delete

    /// <summary>
    /// Deletes a comma-separated list of department numbers one by one, each through Delete in its
    /// own transaction. Numbers that fail are skipped without stopping the loop. NosDeleted
    /// receives only the successful ones in input order, and the method returns true in every case.
    /// </summary>
    public bool Delete_n(string NosToDelete, ref string NosDeleted)
    {
        NosDeleted = "";
        string[] noList = NosToDelete.Split(',');
        StringBuilder sb = new StringBuilder();
        ESDept x;
        foreach (string s in noList)
        {
            // Read before deleting to keep the name for the log. Delete fails when GetOne finds
            // nothing, so x is only used when it is non-null.
            x = GetOne(s);
            if (Delete(s))
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                sb.Append(s);
                // This entry comes in addition to the one Delete writes itself.
                DBHelper.LogAction(new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, new[] { x.Name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
            }
        }
        NosDeleted = sb.ToString();
        return true;
    }
    /// <summary>
    /// Deletes one department by number, or with an empty number whatever the current main-table
    /// values and filter select. Cascades and restrict keys from Init_ apply. A missing department
    /// returns false with dept_not_found set. There is no catch block, so exceptions propagate
    /// after EndTrans.
    /// </summary>
    public bool Delete(string no = "", IDBAccessor dba = null)
    {
        bool bTrans = false;
        try
        {
            bool ret = false;
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref bTrans);

            if (no == "")
            {
                ret = Delete(false);
                // With no number the log entry carries no department name.
                DBHelper.LogAction(new ESLogItem(GetErrMsg(1013), GetErrMsg(1013), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
            }
            else
            {
                var x = GetOne(no);
                if (x == null)
                {
                    return false;
                }
                // The log item is built before deletion, while the name is still readable.
                var logItem = new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, new[] { x.Name }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                // GetOne left its own filter and values behind; the filter is reset to DeptNo
                // alone before Delete(true) runs.
                MainTable.ClearFilter();
                MainTable.SetFilter("DeptNo", no);
                ret = Delete(true);
                DBHelper.LogAction(logItem, m_oDba, m_oConnState);
            }
            if (!ret)
            {
                return false;
            }
            ret = CommitTrans(ref bTrans);
            return ret;

        }
        finally
        {
            EndTrans(bTrans);
        }
    }


    #endregion
    #region 辅助方法
    /// <summary>
    /// Fetches a department by id. Values and filter are cleared first, zero rows set
    /// dept_not_found and return null, and a hit becomes the new current object. withAddProp also
    /// loads the APF values.
    /// </summary>
    public ESDept GetOne(int deptId, bool withAddProp = false)
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("DeptId", deptId);
        GetOne(false);
        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrCode.dept_not_found);
            return null;
        }
        GetBO_();
        if (withAddProp)
        {
            m_oPureObj.AddProp = GetAddProp(deptId);
        }
        return m_oPureObj;
    }
    /// <summary>
    /// Same as the id overload but filters by DeptNo, and loads additional properties under the id
    /// just read.
    /// </summary>
    public ESDept GetOne(string deptNo, bool withAddProp = false)
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("DeptNo", deptNo);
        GetOne(false);
        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrCode.dept_not_found);
            return null;
        }
        GetBO_();
        if (withAddProp)
        {
            m_oPureObj.AddProp = GetAddProp(m_oPureObj.Id);
        }
        return m_oPureObj;
    }

    /// <summary>
    /// Loads x into the main table and checks the alternate keys from Init_. On a clash the table's
    /// error becomes the repository error and its description goes to msg. x also becomes the
    /// current object.
    /// </summary>
    public bool CheckUnique(ESDept x, ref string msg)
    {
        m_oPureObj = x;
        SetBO_();
        bool ret = MainTable.CheckUnique();
        if (!ret)
        {
            m_err = MainTable.ErrInfo;
            msg = m_err.ErrDescription;
        }
        return ret;
    }
    /// <summary>
    /// Replaces the admin list of a department with the users in a comma-separated id string.
    /// deptId 0 falls back to the current object, and if that is also 0 nothing is done. An empty
    /// string clears the list. "7,9" writes rows (dept, 7) and (dept, 9). int.Parse throws on a
    /// non-numeric id, and nothing here catches it.
    /// </summary>
    public bool SetAdmin(string userIds, int deptId = 0)
    {
        int theDeptId = (deptId == 0 ? m_oPureObj.Id : deptId);
        if (theDeptId == 0)
        {
            return false;
        }
        MainTable.SetFldValue("DeptId", theDeptId);
        var subTb = SubTable("ES_DeptAdmin");
        subTb.ClearValues();
        if (userIds != "")
        {
            var ids = userIds.Split(',');
            for (int i = 0; i < ids.Length; i++)
            {
                subTb.SetFldValue("DeptId", theDeptId, i);
                subTb.SetFldValue("UserId", int.Parse(ids[i]), i);
            }
        }
        return UpdateSubTable(subTb.TableName, true);
    }
    /// <summary>
    /// Returns the admin user ids of a department as a comma list, e.g. "7,9". It returns "" when
    /// no department id is available or the read fails.
    /// </summary>
    public string GetAdmin(int deptId = 0)
    {
        var subTb = SubTable("ES_DeptAdmin");
        int theDeptId = (deptId == 0 ? m_oPureObj.Id : deptId);
        if (theDeptId == 0)
        {
            return "";
        }
        subTb.SetFilter("DeptId", theDeptId);

        if (!subTb.GetList())
        {
            return "";
        }
        string ids = "";
        for (int i = 0; i < subTb.RecordNum; i++)
        {
            if (i > 0)
            {
                ids += ",";
            }
            ids += subTb.GetFldText("UserId", i);
        }
        return ids;
    }

    /// <summary>
    /// 根据部门id列表获得指定部门
    /// 需求9450 Replace-Import-Data中的部门信息没有按照基础数据中的简码升序排列，导致在页面中部门列表不是按照基础数据自定义排序来显示的
    public ESDepts GetList(string deptIds)
    {
        ESDepts depts = new ESDepts();

        // Column names are bracketed according to the DBMS before they form the ORDER BY.
        var order_by = SqlHelper.AddSquareBrackets("IsOuter,Level,OrdNum,DeptNo", ',', (DBMSTypes)DBMSType2);
        try
        {
            MainTable.ClearValuesAndFilter();
            ESDept x;
            if (deptIds != "")
            {
                var ids = deptIds.Split(',');
                MainTable.SetFilter("DeptId", int.Parse(ids[0]), "in");
                for (int i = 1; i < ids.Length; i++)
                {
                    MainTable.AddValue2Filter("DeptId", int.Parse(ids[i]));
                }
            }
            if (!GetList(true, false, order_by,false))
            {
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                if (!depts.ContainsKey(x.No))
                {
                    depts.Add(x.No, x);
                }
            }
            return depts;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }
    /// <summary>
    /// Loads departments, optionally restricted by IsOuter (-1 means no restriction). rootIds then
    /// keeps only rows whose Path contains one of the given ids. Sorting, DeptNo keys and the
    /// null-on-error result match the id-list overload.
    /// </summary>
    public ESDepts GetList(int outer = -1, string rootIds = "")
    {
        ESDepts depts = new ESDepts();
        var order_by = SqlHelper.AddSquareBrackets("IsOuter,Level,OrdNum,DeptNo", ',', (DBMSTypes)DBMSType2);
        try
        {
            MainTable.ClearValuesAndFilter();
            if (outer != -1)
            {
                MainTable.SetFilter("IsOuter", outer);
            }
            if (!GetList(true, false, order_by, false))
            {
                return null;
            }
            ESDept x;
            var rootIdList = rootIds.Split(',');
            bool ok = false;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                if (rootIds != "")
                {
                    ok = false;
                    for (int j = 0; j < rootIdList.Length; j++)
                    {
                        // Matching uses dots on both sides, so rootIds "4" keeps Path ".1.4.12."
                        // but not ".1.14.".
                        if (x.Path.Contains("." + rootIdList[j] + "."))
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        continue;
                    }
                }
                if (!depts.ContainsKey(x.No))
                {
                    depts.Add(x.No, x);
                }
            }
            return depts;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

    /// <summary>
    /// Returns the department ids linked to an application in ESSystem, or null for appId 0 or a
    /// failed read.
    /// </summary>
    public List<Int32> GetDeptAppList(int appId = 0)
    {
        if (appId == 0) return null;
        var subTb = SubTable("ES_DeptApp");
        subTb.Connect(st, "ESSystem");
        ClearValuesAndFilter();
        subTb.SetFilter("AppId", appId);
        if (!subTb.GetList())
        {
            return null;
        }

        List<int> ids = new List<int>();
        for (int i = 0; i < subTb.RecordNum; i++)
        {
            ids.Add(subTb.GetFldValue<int>("DeptId", i));
        }
        return ids;
    }

    /// <summary>
    /// 保存应用的部门.
    public bool SaveDeptApp(int deptId = 0, int appId = 0)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            ClearValuesAndFilter();
            var addPropTb = SubTable("ES_DeptApp");
            addPropTb.Connect(st, "ESSystem");
            if (deptId == 0 || appId == 0)
            {
                return false;
            }
            addPropTb.SetFilter("DeptId", deptId);
            addPropTb.SetFilter("AppId", appId);
            if (!addPropTb.GetOne())
            {
                return false;
            }
            if (addPropTb.RecordNum == 0)
            {
                addPropTb.SetFldValue("DeptId", deptId, 0);
                addPropTb.SetFldValue("AppId", appId, 0);
                addPropTb.Add2DB();
            }
            return CommitTrans(ref bTrans);

        }
        catch (Exception e)
        {
            SetErr("Error in User.SaveAdminApp: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 删除应用的部门.
    public bool DelDeptApp(int appId = 0)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            ClearValuesAndFilter();
            var addPropTb = SubTable("ES_DeptApp");
            addPropTb.Connect(st, "ESSystem");
            if (appId == 0)
            {
                return false;
            }
            addPropTb.SetFilter("AppId", appId);
            if (!addPropTb.Delete(true))
            {
                SetErr(addPropTb.ErrInfo);
                return false;
            }

            return CommitTrans(ref bTrans);

        }
        catch (Exception e)
        {
            SetErr("Error in User.SaveAdminApp: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// Like Delete, but it calls MainTable.Delete directly instead of the set-level Delete and logs
    /// through an ESSysLogRepo under the AdminConsole application number. An empty number deletes
    /// whatever the current filter selects.
    /// </summary>
    public bool DeleteGlobalDept(string no = "", IDBAccessor dba = null)
    {
        bool bTrans = false;
        try
        {
            bool ret = false;
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref bTrans);

            var log = new ESSysLogRepo();
            log.Connect(st);

            if (no == "")
            {
                ret = MainTable.Delete(true);
                log.Add(new ESLogItem(GetErrMsg(1013), GetErrMsg(1013), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));
            }
            else
            {
                var x = GetOne(no);
                if (x == null)
                {
                    return false;
                }
                MainTable.ClearFilter();
                MainTable.SetFilter("DeptNo", no);
                ret = MainTable.Delete(true);
                log.Add(new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, new[] { x.Name }), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));
            }
            if (!ret)
            {
                return false;
            }
            ret = CommitTrans(ref bTrans);
            return ret;

        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    #region SyncGlobal
    /// <summary>
    /// 附加应用的部门删除操作，并删除应用的应用部门和人员数据，在UserRepo的Delete方法中有用到.
    /// </summary>
    /// <param name="m_oDept"></param>
    public void SyncGlobalDeptDel(ESDept m_oDept)
    {
        ESDeptRepo deptrepo = new ESDeptRepo();
        deptrepo.Connect(st, "ESSystem");
        ESApplicationRepo apprepo = new ESApplicationRepo();
        apprepo.Connect(st, "ESSystem");
        var ls = new List<cESApplication>();

        foreach (var i in apprepo.GetAll())
        {
            var getlist = deptrepo.GetDeptAppList(i.AppId);
            foreach (var j in getlist)
            {
                if (m_oDept.Path.Trim('.').Split('.').Contains(j.ToString()))
                {
                    ls.Add(i);
                }
            }
        }
        foreach (var item in ls)
        {
            Connect(st, item.Db);
            var dba = DBHelper.CreateDba(st);
            // The id is an integer, so the UPDATE is built by concatenation; each application's
            // change is committed on its own accessor right away.
            var sql = "update ES_Dept set LinkId = 0 where LinkId = " + m_oDept.Id;
            dba.ExecSql(ref sql);
            dba.CommitTrans();
        }
    }
    /// <summary>
    /// 附加应用的部门操作，在ESDeptServer的ModifyGlobalDept接口方法中调用.
    /// </summary>
    /// <param name="m_oDept"></param>
    /// <param name="oldSuperId"></param>
    /// <param name="oldName"></param>
    /// <param name="oldPath"></param>
    public void SyncGlobalDept(ESDept m_oDept, int oldSuperId, string oldName, string oldPath, bool newDept)
    {
        // The department is reloaded so Path, LinkId and the other computed fields reflect what
        // was just saved.
        m_oDept = GetOne(m_oDept.Id);
        ESDeptRepo deptrepo = new ESDeptRepo();
        deptrepo.Connect(st, "ESSystem");
        ESApplicationRepo apprepo = new ESApplicationRepo();
        apprepo.Connect(st, "ESSystem");

        var ls = new List<cESApplication>();
        var ls2 = new List<cESApplication>();
        foreach (var i in apprepo.GetAll())
        {
            var getlist = deptrepo.GetDeptAppList(i.AppId);
            foreach (var j in getlist)
            {
                if (m_oDept.Path.Trim('.').Split('.').Contains(j.ToString()))
                {
                    ls.Add(i);
                }
                if (m_oDept.SuperId != oldSuperId && oldPath.Trim('.').Split('.').Contains(j.ToString()))
                {
                    ls2.Add(i);
                }
            }
        }
        if (newDept)
        {
            foreach (var item in ls)
            {
                deptrepo.Connect(st, item.Db);
                // The local parent is the application department whose LinkId equals the global
                // parent id.
                var x = deptrepo.GetList().FirstOrDefault(o => o.LinkId == m_oDept.SuperId);
                if (x != null)
                {
                    // Id 0 makes Save insert and draw a local id, which Save writes back into
                    // m_oDept before the add-property row is ensured for it.
                    m_oDept.Id = 0;
                    m_oDept.SuperId = x.Id;
                    deptrepo.Save(m_oDept);
                    //需求2205 同步部门附加属性
                    deptrepo.SyncGlobalDept_AddProp(m_oDept.Id);
                }
            }
        }
        else
        {
            if (m_oDept.SuperId == oldSuperId)
            {
                if (m_oDept.Name != oldName)
                {
                    foreach (var item in ls)
                    {
                        deptrepo.Connect(st, item.Db);
                        // The local copy is found by LinkId, and only its name is changed.
                        var x = deptrepo.GetList().FirstOrDefault(o => o.LinkId == m_oDept.LinkId);
                        if (x != null)
                        {
                            x.Name = m_oDept.Name;
                            deptrepo.Save(x);
                        }
                    }
                }

            }
            else
            {
                // Both lists hold instances from the single GetAll call, so Distinct drops
                // applications reached through both the old and the new path.
                ls.AddRange(ls2);
                ls = ls.Distinct().ToList();

                foreach (var item in ls)
                {
                    var deptidstr = string.Join(",", deptrepo.GetDeptAppList(item.AppId).ToArray());
                    if (!string.IsNullOrWhiteSpace(deptidstr))
                    {
                        deptrepo.SyncGlobalDeptAndUser(deptidstr, item.Db);
                    }
                }
            }
        }
    }
    /// <summary>
    /// 附加应用的部门操作中，需求2205 同步部门附加属性，在SyncGlobalDept中调用.
    public bool SyncGlobalDept_AddProp(int deptId)
    {
        if (deptId == 0) return true;
        bool bTrans = false;
        IESRecordset rowSet = null;
        try
        {
            BeginTrans(ref bTrans);
            var sqlpara = new cESParams();
            sqlpara.SetInt(0, "DeptId", deptId);
            // The single-row limit uses TOP by default and LIMIT for MySQL.
            string sql = "select top 1 DeptId from ES_DeptAddProp where DeptId=?";
            if (m_oDba.DBMSType == DBMSTypes.MySql)
            {
                sql = "select DeptId from ES_DeptAddProp where DeptId=? limit 1";
            }
            rowSet = m_oDba.ExecQuery(sql, sqlpara);
            if (rowSet != null && rowSet.rowCount == 0)
            {
                m_oDba.ExecQuery("insert into ES_DeptAddProp (deptId) values (?)", sqlpara);
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception err)
        {
            SetErr(err);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// 将上级配置带过来的部门数据同步到本体，在ESServerExt.SyncGlobalDeptAndUser方法中使用
    public bool SyncGlobalDeptAndUser(string deptIds, string appDb)
    {
        Connect(st, "ESSystem");
        var delapptrue = GetList(deptIds).ToList().Where(o => o.No != "_groot").ToList();
        ESUserRepo userrepo = new ESUserRepo();
        userrepo.Connect(st, "ESSystem");
        var usersappfalse = userrepo.GetList("", 0, -1, deptIds);
        Connect(st, appDb);
        var dba = DBHelper.CreateDba(st);
        //先把根节点先修改连接Id
        var sql = "update ES_Dept set LinkId = 0 where LinkId > 0";
        dba.ExecSql(ref sql);
        dba.CommitTrans();
        //根节点
        var newGroot = GetOne("_root");
        // Existing application departments are read once, before the loop, and matched by
        // department number.
        var old_apporgnlist = GetList().ToList();
        foreach (var gd in delapptrue)
        {
            var fg = old_apporgnlist.FirstOrDefault(o => o.No == gd.No);
            if (fg != null)
            {
                fg.Name = gd.Name;
                fg.LinkId = gd.Id;
                // SuperId still holds the ESSystem parent id at this point; the next pass
                // translates it.
                fg.SuperId = gd.SuperId;
            }
            else
            {
                // A department missing locally is inserted as a copy of the global object itself,
                // with Id 0 so Save draws a local id.
                fg = gd;
                fg.Id = 0;
            }
            Save(fg);
        }
        // Parent remapping: the global parent id is looked up among local LinkIds. For example,
        // global parent 40 copied locally as id 7 with LinkId 40 turns a child's SuperId 40 into
        // 7. A parent not found locally sends the department under the local "_root".
        old_apporgnlist = GetList().Where(o => o.LinkId > 0).ToList();
        foreach (var ad in old_apporgnlist)
        {
            var existsuper = old_apporgnlist.FirstOrDefault(o => o.LinkId == ad.SuperId);
            if (existsuper != null)
            {
                ad.SuperId = existsuper.Id;
            }
            else
            {
                ad.SuperId = newGroot.Id;
            }
            Save(ad);
            //需求2028 保存附加应用的附加属性数据
            SyncGlobalDept_AddProp(ad.Id);
        }
        old_apporgnlist = GetList().Where(o => o.LinkId > 0).ToList();
        // User links are cleared the same way as department links so that only users synced in
        // this run keep one.
        sql = "update ES_User set LinkId = 0 where LinkId > 0";
        dba.ExecSql(ref sql);
        dba.CommitTrans();
        userrepo.Connect(st, appDb);
        var old_userlist = userrepo.GetList(validOnly:false);
        string addprop = "";
        foreach (var gu in usersappfalse)
        {
            // Global department 1 is mapped to the application department with Id 2; any other
            // department is found by LinkId. With no match the user goes under the local root.
            var ft = gu.DeptId == 1 ? old_apporgnlist.FirstOrDefault(o => o.Id == 2) : old_apporgnlist.FirstOrDefault(o => o.LinkId == gu.DeptId);
            var x = old_userlist.FirstOrDefault(o => o.Login == gu.Login);
            if (x != null)
            {
                x.LinkId = gu.LinkId;
                x.Name = gu.Name;
                x.DeptId = ft != null ? ft.Id : newGroot.Id;
                x.Email = gu.Email;
                x.FirstName = gu.FirstName;
                x.WxAccount = gu.WxAccount;
                x.LastName = gu.LastName;
                x.Name = gu.Name;
                x.DispName = gu.DispName;
                x.IpList = gu.IpList;
                x.MacList = gu.MacList;
                x.Login = gu.Login;
                x.PwdMd5SM4 = gu.PwdMd5SM4;
                x.PwdInDB = gu.PwdInDB;
                x.PwdType = gu.PwdType;
                x.AccState = gu.AccState;
                x.MobilePhone = gu.MobilePhone;
                x.SynLogin = gu.SynLogin;
                x.PwdNoChange = gu.PwdNoChange;
                x.ExitOnNewLogin = gu.ExitOnNewLogin;
                x.NoAgent = gu.NoAgent;
                x.SmsVerify = gu.SmsVerify;
                // The three extra user ids are copied only when loginInfo.feature is at least 3.
                if (m_oConnState.loginInfo.feature>=3)
                {
                    x.WxUserId = gu.WxUserId;
                    x.DingUserId = gu.DingUserId;
                    x.FsUserId = gu.FsUserId;                                     
                }
            }
            else
            {
                // A user missing locally is inserted as a copy of the global user, with Id 0 and
                // the local department id.
                x = gu;
                x.Id = 0;
                x.DeptId = ft != null ? ft.Id : newGroot.Id;
            }
            userrepo.Save(ref x);
            // addprop is passed by ref to every call, so whatever SyncGlobalUser stores in it
            // carries over from one user to the next.
            userrepo.SyncGlobalUser(x, ref addprop);
        }
        // The repository is switched back to ESSystem, the database it was connected to at the
        // start of the method.
        Connect(st, "ESSystem");
        return true;
    }



    #endregion SyncGlobal
    #endregion
}
