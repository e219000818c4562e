/*
 * Maps roles between ESRole objects and a main role table plus several sub tables through the
 * BOSet base, and offers loading, saving, deleting, listing and ACL queries. Init_, run by the
 * constructor, declares the tables, fields and foreign keys. _SetBO copies an ESRole into
 * MainTable and the ES_Job, ES_UserRole and ES_UserRole_Dept sub tables, while _GetBO and
 * _GetUsersFromRs read loaded records back into ESRole and ESRoleUsers. The object being mapped
 * sits in m_oPureObj, which SetBO_ reads and GetBO_ writes, so Save and CheckUnique assign it
 * before calling SetBO_. Most queries clear values or filters, set filters on MainTable or a sub
 * table, fetch, then convert rows; failures come back as SetErr plus a null or false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CLDBCommon; 


using static VELTATRA.ErrCodesVeltaTra;


namespace VELTATRA
{
    public class ESRoleRepo : BOSet
    {
        /// <summary>
        /// Base of this class's error codes: each ErrCode member adds an offset to it, and its
        /// ErrMsg attribute carries the text that GetErrMsg and SetErr work with.
        /// </summary>
        private const int cstErrStart = 1200;

        /// <summary>
        /// 角色
        /// </summary>
        private enum ErrCode
        {
            Undefined = -1,
            [ErrMsg("主表中用于存取的字段必须设置")] pk_in_maintable_must_set = cstErrStart + 0,      //主表中用于存取的字段必须设置,1200
            [ErrMsg("角色“{0}”不存在")] role_not_found = cstErrStart + 1,                         //指定角色未设置,1201
            /// <summary>
            /// Not raised directly in this class; it is handed to the SuperRoleId field definition
            /// together with "RoleId".
            /// </summary>
            [ErrMsg("不能删除该角色，因为相关下级角色存在！")] can_not_delete_because_subrole_exists = cstErrStart + 7,                       //1207
            /// <summary>
            /// all_dept and my_dept are not failures: _GetUsersFromRs uses their message text as
            /// the department names of users with DeptScope 0 and 2.
            /// </summary>
            [ErrMsg("所有")] all_dept = cstErrStart + 32,       //1232
            [ErrMsg("管辖")] my_dept = cstErrStart + 33,       //1233

        }
        /// <summary>
        /// 说明阅读器对应数据库中的哪些表、字段
        /// </summary>
        protected override void Init_()
        {

            //初始化用于存取角色的数据，不含角色权限
            /*============主表Definition============*/
            #region  Set main table
            
            SetMainTable("ES_Role", "ES_v_Role", GetDisplayName(Enum_DispName.ES_Role), "", "", "");
            // Only RoleId and RoleName are written by _SetBO with both a current and an original
            // value. ESRoles collections are keyed by RoleName.
            AddFldInMain("RoleId", ESDataTypes.Int, GetDisplayName(Enum_DispName.role_id), "", 0, true);
            AddFldInMain("RoleName", ESDataTypes.String, GetDisplayName(Enum_DispName.role_name), "", 50, false, CESEnum_SysId.none, false, "", "", 0, true);
            AddFldInMain("RoleDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.role_desc), "", 500, false);

            // Audit and flag fields are declared without display names. BuiltIn, CanAssign and
            // HasSuper hold 1 or 0 and are turned into booleans by _GetBO.
            AddFldInMain("BuiltIn", ESDataTypes.Int, "", "", 0);
            AddFldInMain("BuiltInId", ESDataTypes.Int, "", "", 0);
            AddFldInMain("CreUId", ESDataTypes.Int, "", "", 0);
            AddFldInMain("CreUName", ESDataTypes.String, "", "", 50);
            AddFldInMain("CreTime", ESDataTypes.DateTime, "", "", 0);
            AddFldInMain("UpdUId", ESDataTypes.Int, "", "", 0);
            AddFldInMain("UpdUName", ESDataTypes.String, "", "", 50);
            AddFldInMain("UpdTime", ESDataTypes.DateTime, "", "", 0);

            AddFldInMain("OtherCanUpd", ESDataTypes.Int, "", "", 0);
            AddFldInMain("CanAssign", ESDataTypes.Int, "", "", 0, false);

            AddFldInMain("HasSuper", ESDataTypes.Int, GetDisplayName(Enum_DispName.role_hasSuper), "", 0, false);
            // The self-reference from a role to its super role is declared here by pairing
            // SuperRoleId with "RoleId" and error 1207.
            AddFldInMain("SuperRoleId", ESDataTypes.Int, "", "", 0, 
                false, CESEnum_SysId.none, false, "", "RoleId", (int)ErrCode.can_not_delete_because_subrole_exists);
            // SuperRoleName, SuperDeptName, ClassFullName and Path are read by _GetBO but never
            // written by _SetBO.
            AddFldInMain("SuperRoleName", ESDataTypes.String, GetDisplayName(Enum_DispName.role_superRoleName), "", 50, false, CESEnum_SysId.none, true);
            AddFldInMain("SuperDeptType", ESDataTypes.Int, GetDisplayName(Enum_DispName.role_superDeptType), "", 0, false);
            AddFldInMain("SuperDeptId", ESDataTypes.Int, GetDisplayName(Enum_DispName.role_superDeptId), "", 0, false);
            AddFldInMain("SuperDeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.role_superDeptName), "", 50, false, CESEnum_SysId.none, true);

            AddFldInMain("RoleSpec", ESDataTypes.String, "roleSpec", "", 0, false);
            AddFldInMain("DeptScope", ESDataTypes.Int, GetDisplayName(Enum_DispName.role_deptScope), "", 0, false);
            AddFldInMain("ClassId", ESDataTypes.Int, "", "", 0);
            AddFldInMain("ClassFullName", ESDataTypes.String, GetDisplayName(Enum_DispName.role_classFullName), "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Path", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);

            // RoleName is the alternate key. GetOne(string), GetUsers(string) and RolesNoJobInDept
            // all filter on it, and CheckUnique asks MainTable to check it.
            MainTable.AddAk("RoleName");

            // These foreign keys use AddFk's default delete actions. ES_UserMgr and the two views
            // below pass explicit ones instead. ES_DMAuth is the only table whose column name
            // differs from RoleId.
            AddFk("ES_DMAuth", "RoleId", "ROLE_ID");
            AddFk("ES_NFSAuth", "RoleId", "RoleId");
            AddFk("ES_WftRoles", "RoleId", "RoleId");
            AddFk("ES_Acl", "RoleId", "RoleId");
            AddFk("ES_OuterlinkAcl", "RoleId", "RoleId");

            #endregion  End Set main table


            #region  Set sub table: ESSKeys of User
            // ES_UserMgr is registered with a single UserId field. Its foreign key uses restrict
            // as the first delete action.
            AddSubTable("ES_UserMgr");
            AddFldInSub("ES_UserMgr", "UserId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_UserMgr", "RoleId", "RoleId", BOSet.Enum_DelAction.restrict, BOSet.Enum_DelAction.none);
            #endregion END Set sub table ESSKeys of User

            #region GroupRoles
            AddFk("ES_GrpRole", "RoleId", "RoleId");
            #endregion
            #region Set sub table: ESSKeys of ES_Job
            // ES_Job holds one row per department that a role is restricted to. _SetBO writes it,
            // _GetBO joins it back into RestrictDeptIds/RestrictDeptNames, and _GetList and
            // RolesNoJobInDept select roles through its DeptId, Path and DeptScope.
            AddSubTable("ES_Job", "ES_v_Job", GetDisplayName(Enum_DispName.ES_Job), "", true, BOSet.Enum_SaveAction.add_upd);
            AddFldInSub("ES_Job", "RoleId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_Job", "DeptId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_Job", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.dept_name), "", 0, false, CESEnum_SysId.none, true, "", true);  //只显示，但要排序，创建
            AddFldInSub("ES_Job", "Path", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", true);  //只显示，但要排序，创建
            AddFldInSub("ES_Job", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true);  //只显示，但要排序，创建

            AddFk("ES_Job", "RoleId", "RoleId");
            #endregion END Set sub table ESSKeys of ES_Job

            #region UserRole（Find Users），DeptScope
            // ES_v_UserRole_0 gives one row per user and department of a role. _GetUsersFromRs
            // reads it and merges adjacent rows that share a UserId.
            AddSubTable("ES_v_UserRole_0");
            AddFldInSub("ES_v_UserRole_0", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserName", ESDataTypes.String, GetDisplayName(Enum_DispName.user_name), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.user_login), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "DeptName", ESDataTypes.String, GetDisplayName(Enum_DispName.userRole_deptName), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserDeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "BuiltIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            // Both delete actions are none here and for ES_v_RoleAcl, so deleting a role does not
            // cascade into these views.
            AddFk("ES_v_UserRole_0", "RoleId", "RoleId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion END sub table ESSKeys of Users

            #region UserRole save
            // ES_UserRole gets one row per assigned user. DeptIds keeps the comma list only for
            // DeptScope 1, and ES_UserRole_Dept below stores the same list split into one row per
            // department.
            AddSubTable("ES_UserRole", "", GetDisplayName(Enum_DispName.ES_UserRole), "", false, BOSet.Enum_SaveAction.add_upd);
            AddFldInSub("ES_UserRole", "RoleId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole", "DeptIds", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_UserRole", "RoleId", "RoleId");

            AddSubTable("ES_UserRole_Dept", "", "", "", false, BOSet.Enum_SaveAction.add_upd);
            AddFldInSub("ES_UserRole_Dept", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_UserRole_Dept", "RoleId", "RoleId");
            #endregion

            #region  ESSKeys of ES_v_RoleAcl
            // ES_v_RoleAcl is read only by GetAcl. GetAcl groups its rows by ObjType and ObjName.
            AddSubTable("ES_v_RoleAcl");
            AddFldInSub("ES_v_RoleAcl", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "ObjType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "ObjName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "W", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "R", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_RoleAcl", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_v_RoleAcl", "RoleId", "RoleId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            #endregion

        }
        /// <summary>
        /// Rejects only a role that claims a super role but has SuperRoleId 0. For example,
        /// HasSuperRole true with SuperRoleId 0 gives false, and any role without a super role
        /// gives true.
        /// </summary>
        private bool _IsValid(ESRole x)
        {
            if (x.HasSuperRole && x.SuperRoleId == 0)
            {
                return false;

            }

            return true;
        }
        /// <summary>
        /// Copies x into MainTable at record index and rebuilds the three writable sub tables from
        /// scratch. RoleId and RoleName receive both the current and the loaded values (Id_0,
        /// Name_0); every other field gets only the current value. The sub table rows always start
        /// at record 0, whatever index is.
        /// </summary>
        private void _SetBO(ESRole x, int index = 0)
        {
            // Values are cleared first so that rows from a previously loaded or saved role are not
            // written with this one. Each sub table is also cleared just before it is filled.
            ClearValues();
            MainTable.SetFldValue("RoleId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("RoleName", x.Name, x.Name_0, index);
            MainTable.SetFldValue("RoleDesc", x.Description, index, false, null, Enum_FldValueState.normal, true, false, true);
            // Booleans are stored as 1 or 0. _GetBO reads them back as "== 1", so any other stored
            // number comes back as false.
            MainTable.SetFldValue("BuiltIn", x.BuiltIn? 1:0, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("BuiltInId", x.BuiltInId, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CanAssign", x.CanAssign ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("ClassId", x.ClassId, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("HasSuper", x.HasSuperRole  ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("SuperRoleId", x.SuperRoleId, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("SuperDeptType", x.SuperDeptType, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("SuperDeptId", x.SuperDeptId, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreUId", x.CreUid, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreUName", x.CreUName, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreTime", x.CreTime, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdUId", x.UpdUid, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdUName", x.UpdUName, index, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdTime", x.UpdTime, index, false, null, Enum_FldValueState.normal, true, false, true);


            // RestrictDept goes into the main DeptScope field. Its value also decides whether
            // ES_Job rows are written below.
            this.MainTable.SetFldValue("DeptScope", x.RestrictDept, index, false, null, Enum_FldValueState.normal, true, false, true);
            BOTable tbl = this.SubTable("ES_Job");
            tbl.ClearValues();

            // Department rows are written only for scope 1 with a non-empty list. For example,
            // RestrictDeptIds "3,7" gives rows (Id, 3) at 0 and (Id, 7) at 1. int.Parse throws on
            // any entry that is not a number, including the empty entry in "3,,7", and the
            // exception leaves _SetBO.
            if (x.RestrictDept == 1 && x.RestrictDeptIds!="")
            {
                string[] ids = x.RestrictDeptIds.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {

                    tbl.SetFldValue("RoleId", x.Id, i, false, null, Enum_FldValueState.normal, true, false, true);
                    tbl.SetFldValue("DeptId", int.Parse(ids[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
                }
            }

            BOTable tbl_ur = this.SubTable("ES_UserRole");
            tbl_ur.ClearValues();

            BOTable tblurd = this.SubTable("ES_UserRole_Dept");
            tblurd.ClearValues();

            // Each user gets one ES_UserRole row. For example, user 5 with DeptScope 1 and DeptIds
            // "3,x,7" gets DeptIds "3,x,7" stored verbatim, plus ES_UserRole_Dept rows for
            // departments 3 and 7. TryParse skips "x", and RemoveEmptyEntries drops empty entries.
            // A user with another scope gets DeptIds "" and no department rows.
            if (x.Users != null && x.Users.Count > 0)
            {
                for (int i = 0; i < x.Users.Count; i++)
                {
                    ESRoleUser u = x.Users[i];
                    // The table was just cleared, so the record added on pass i sits at index i.
                    // The setters that follow use that index.
                    tbl_ur.AddNewRecord(1);
                    tbl_ur.SetFldValue("RoleId", x.Id, i, false, null, Enum_FldValueState.normal, true, false, true);
                    tbl_ur.SetFldValue("UserId", u.UserId, i, false, null, Enum_FldValueState.normal, true, false, true);
                    tbl_ur.SetFldValue("DeptScope", u.DeptScope, i, false, null, Enum_FldValueState.normal, true, false, true);
                    tbl_ur.SetFldValue("DeptIds", u.DeptScope == 1? u.DeptIds:"", i, false, null, Enum_FldValueState.normal, true, false, true);
                    if (u.DeptScope == 1 && !string.IsNullOrEmpty(u.DeptIds))
                    {
                        foreach (string did_ in u.DeptIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (int.TryParse(did_, out var did))
                            {
                                // A user can produce several department rows, so the index
                                // returned by AddNewRecord is used here instead of the user's loop
                                // index.
                                int iRec = tblurd.AddNewRecord(1);
                                tblurd.SetFldValue("RoleId", x.Id, iRec, false, null, Enum_FldValueState.normal, true, false, true);
                                tblurd.SetFldValue("UserId", u.UserId, iRec, false, null, Enum_FldValueState.normal, true, false, true);
                                tblurd.SetFldValue("DeptScope", u.DeptScope, iRec, false, null, Enum_FldValueState.normal, true, false, true);
                                tblurd.SetFldValue("DeptId", did, iRec, false, null, Enum_FldValueState.normal, true, false, true);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills the tables from m_oPureObj at record 0. Save and CheckUnique assign m_oPureObj
        /// before calling this.
        /// </summary>
        protected override void SetBO_()
        {
            _SetBO(m_oPureObj);
        }

        /// <summary>
        /// Builds a new ESRole from MainTable record index. ExistsInDB is set true and Id_0/Name_0
        /// copy the loaded values, so a later Save of this object takes the Update path whenever
        /// its Id is nonzero.
        /// </summary>
        private ESRole _GetBO(int index = 0)//iRec=0
        {
            ESRole x = new ESRole();
            x.ExistsInDB = true;
            x.Id = MainTable.GetFldValue<int>("RoleId", index);
            x.Id_0 = x.Id;
            x.Name = MainTable.GetFldValue<string>("RoleName", index);
            x.Name_0 = x.Name;
            x.Description = MainTable.GetFldValue<string>("RoleDesc", index);
            x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) == 1;
            x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", index);
            x.ClassId = MainTable.GetFldValue<int>("ClassId", index);
            x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", index);
            x.Path = MainTable.GetFldValue<string>("Path", index);
            x.CanAssign = MainTable.GetFldValue<int>("CanAssign", index) == 1;
            x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            x.HasSuperRole = MainTable.GetFldValue<int>("HasSuper", index) == 1;
            x.SuperRoleId = MainTable.GetFldValue<int>("SuperRoleId", index);
            x.SuperRoleName = MainTable.GetFldValue<string>("SuperRoleName", index);
            x.SuperDeptType = MainTable.GetFldValue<int>("SuperDeptType", index);
            x.SuperDeptId = MainTable.GetFldValue<int>("SuperDeptId", index);
            x.SuperDeptName = MainTable.GetFldValue<string>("SuperDeptName", index);
            x.RestrictDept = MainTable.GetFldValue<int>("DeptScope", index);
            // The department lists are joined only for scope 1. Otherwise RestrictDeptIds and
            // RestrictDeptNames keep the defaults of ESRole. Only the loaded ES_Job records whose
            // RoleId matches this role are joined.
            if (x.RestrictDept == 1)
            {
                StringBuilder sbDeptId = new StringBuilder();
                StringBuilder sbDeptName = new StringBuilder();
                BOTable tbl = this.SubTable("ES_Job");
                for (int i = 0; i < tbl.RecordNum; i++)
                {
                    if (tbl.GetFldValue<int>("RoleId", i) != x.Id)
                    {
                        continue;
                    }
                    // The separator is added only from the second matching row on. For example,
                    // matching rows (3, "A") and (7, "B") give "3,7" and "A,B".
                    if (sbDeptId.Length > 0)
                    {
                        sbDeptId.Append(",");
                        sbDeptName.Append(",");
                    }
                    sbDeptId.Append(tbl.GetFldText("DeptId", i));
                    sbDeptName.Append(tbl.GetFldValue<string>("DeptName", i));
                }
                x.RestrictDeptIds = sbDeptId.ToString();
                x.RestrictDeptNames = sbDeptName.ToString();
            }
            // Users is built from whatever ES_v_UserRole_0 currently holds. _GetOne fetches those
            // rows only when withUsers is true. If conversion fails, Users is null.
            x.Users = _GetUsersFromRs();
            return x;
        }
        protected override void GetBO_()
        {
            m_oPureObj = _GetBO();
        }
        /// <summary>
        /// Returns the same ESRole instance last loaded by GetBO_ or handed to Save or CheckUnique,
        /// not a copy.
        /// </summary>
        public ESRole MyObj
        {
            get
            {
                return m_oPureObj;
            }
        }
        /// <summary>
        /// Shared state between the public methods and SetBO_/GetBO_. It starts as an empty ESRole
        /// until something loads or assigns it.
        /// </summary>
        ESRole m_oPureObj = new ESRole();

        /// <summary>
        /// Init_ runs here, so every instance has its table and field layout before any query or
        /// save.
        /// </summary>
        public ESRoleRepo()
        {
            Init_();
        }
        /// <summary>
        /// 按主键选择一个BO
        /// </summary>
        /// <param name="withUsers"></param>
        /// <returns></returns>
        public ESRole _GetOne(bool withUsers = false)
        {
            if (!GetOne())
            {
                return null;
            }
            else if (this.MainTable.RecordNum == 0)
            {

                SetErr(ErrCode.role_not_found);
                return null;
            }
            if (withUsers)
            {
                GetSubTableByPk("ES_v_UserRole_0");
            }
            GetBO_();
            return m_oPureObj;
        }
        /// <summary>
        /// Values are cleared before the filter is set, so rows from an earlier query cannot be
        /// mistaken for the result.
        /// </summary>
        public ESRole GetOne(int roleId, bool withUsers = false)
        {
            ClearValues();
            MainTable.SetFilter("RoleId", roleId);
            return _GetOne(withUsers);
        }
        public ESRole GetOne(string roleName, bool withUsers = false)
        {
            ClearValues();
            MainTable.SetFilter("RoleName", roleName);
            return _GetOne(withUsers);
        }

        /// <summary>
        /// 保存一个角色，若是新增则增加一条，若是修改则将其他字段全部重写
        /// 角色不包括授权，授权在另一个表中另行保存
        /// </summary>
        /// <param name="x">角色</param>
        /// <returns></returns>
        public bool Save(ESRole x, IDBAccessor dba = null)
        {
            bool inTran = false;
            try
            {
                if (dba != null)
                {
                    JoinTrans(dba);
                }

                // A role is added when Id is 0 or it was not loaded from the database. For
                // example, a new ESRole with Id 25 and ExistsInDB false is added as 25 without
                // drawing a system id, while Id 0 draws one.
                bool add = (x.Id == 0 || !x.ExistsInDB);
                this.m_oPureObj = x;
                if (add && this.m_oPureObj.Id == 0)
                {
                    // The Id is drawn before BeginTrans and stays on x even if the save later
                    // fails.
                    int roleId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRoleId, 1);
                    this.m_oPureObj.Id = roleId;
                }
                this.m_oPureObj.RefreshDesigner_(this.m_oConnState);
                SetBO_();
                // inTran is passed by ref so BeginTrans and CommitTrans can update it, and finally
                // passes its current value to EndTrans.
                BeginTrans(ref inTran);
                bool ret = false;
                if (add)
                {
                    ret = Add(false, "", true);
                }
                else
                {
                    ret = Update(false,"",false,"");
                }
                // A failed Add or Update returns before logging and committing. EndTrans in
                // finally still runs.
                if (ret == false) return false;
                // The log entry goes through the same m_oDba before CommitTrans, so it is written
                // inside the save's transaction.
                ESLogItem item = new ESLogItem("", "", CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                item.FuncName = add ? GetErrMsg(ErrCodesVeltaTra.ErrCode.role_no_change_save)
                       : GetErrMsg(ErrCodesVeltaTra.ErrCode.role_no_change_save_ins_upd);
                item.LogType = 1;
                item.OpDesc = add ? ResourceExternal.ErrMsg(ErrCodesVeltaTra.ErrCode.role_no_change_save_ins, x.Name)
                        : ResourceExternal.ErrMsg(ErrCodesVeltaTra.ErrCode.role_no_change_save_upd, x.Name);
                DBHelper.LogAction(item, m_oDba, m_oConnState);
                ret = CommitTrans(ref inTran);
                if (ret)
                {
                    // AfterSave_ runs only after a successful commit, so a failed save leaves x's
                    // saved-state members untouched.
                    x.AfterSave_();
                }
                return ret;

            }
            catch (Exception ex)
            {

                // Any exception, including a parse error raised inside SetBO_, is recorded with
                // SetErr and turned into false.
                SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(inTran);
            }
        }
        /// <summary>
        /// 根据主键删除角色
        /// </summary>
        /// <param name="IdsToDelete"></param>
        /// <param name="IdsDeleted"></param>
        /// <returns></returns>
        public bool Delete_n(string IdsToDelete, ref string IdsDeleted)
        {
            IdsDeleted = "";
            int[] eprIds = Pubfunc.ToIntArray(IdsToDelete, ',');
            StringBuilder sbIds = new StringBuilder();
            foreach (var id in eprIds)
            {
                // The role is loaded before it is deleted so that its name is still available for
                // the log entry afterwards.
                ESRole r = GetOne(id);
                if (Delete(id))
                {
                    if (sbIds.Length > 0)
                    {
                        sbIds.Append(",");
                    }
                    sbIds.Append(id);

                    DBHelper.LogAction(new ESLogItem(
                         GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_batch),
                         GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_single, r.Name),
                         CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                }
            }
            IdsDeleted = sbIds.ToString();
            return true;
        }
        /// <summary>
        /// 根据主键删除角色
        /// </summary>
        /// <param name="roleId"></param>
        /// <param name="dba"></param>
        /// <returns></returns>
        public bool Delete(int roleId = 0, IDBAccessor dba = null)
        {
            bool b = false;
            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            bool inTran = false;
            try
            {
                BeginTrans(ref inTran);
                if (roleId == 0)
                {
                    b = Delete(false, true, true);
                    DBHelper.LogAction(new ESLogItem(
                        GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_batch),
                        GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_batch),
                        CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                }
                else
                {
                    this.MainTable.ClearFilter();
                    this.MainTable.SetFilter("RoleId", roleId);
                    b = Delete(true, true, true);

                    // The log entry is written only when GetOne still returns a role for roleId.
                    ESRole r = GetOne(roleId);
                    if (r != null)
                    {
                        DBHelper.LogAction(new ESLogItem(
                         GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_batch),
                         GetErrMsg(ErrCodesVeltaTra.ErrCode.role_name_record_single, r.Name),
                         CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation), m_oDba, m_oConnState);
                    }
                }

                if (b == false)
                {
                    return false;
                }
                b = CommitTrans(ref inTran);
                return b;
            }
            finally
            {
                EndTrans(inTran);
            }
        }
        /// <summary>
        /// 检查角色的唯一性
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool CheckUnique(ESRole x, ref string msg)
        {
            this.m_oPureObj = x;
            SetBO_();
            bool ret = this.MainTable.CheckUnique();
            if (!ret)
            {
                m_err = MainTable.ErrInfo;
                msg = m_err.ErrDescription;
            }
            return ret;
        }
        /// <summary>
        /// 获取指定角色下的用户。除指定用户对应的记录系统不需要用到。
        /// </summary>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public ESRoleUsers GetUsers(int roleId)
        {
            if (MainTable.RecordNum > 0 && roleId == this.MainTable.GetFldValue<int>("RoleId",0))
            {
                GetSubTableByPk("ES_v_UserRole_0");
            }
            else
            {
                this.MainTable.ClearFilter();
                this.MainTable.SetFilter("RoleId", roleId);
                GetSubTableByFilter("ES_v_UserRole_0");
            }

            return _GetUsersFromRs();
        }
        /// <summary>
        /// 获取指定角色下的用户。除指定用户对应的记录系统不需要用到。
        /// </summary>
        /// <param name="roleName"></param>
        /// <returns></returns>
        public ESRoleUsers GetUsers(string roleName)
        {
            if (MainTable.RecordNum > 0 && roleName == this.MainTable.GetFldValue<string>("RoleName", 0))
            {
                GetSubTableByPk("ES_v_UserRole_0");
            }
            else
            {
                this.MainTable.ClearFilter();
                this.MainTable.SetFilter("RoleName", roleName);
                GetSubTableByFilter("ES_v_UserRole_0");
            }

            return _GetUsersFromRs();
        }
        /// <summary>
        /// Turns the users view into ESRoleUsers, starting a new entry whenever UserId changes from
        /// the previous row. For example, rows (5, scope 1, dept 3 "A"), (5, scope 1, dept 7 "B"),
        /// (8, scope 2, user dept 4) give user 5 with "3,7"/"A,B" and user 8 with "4" and the
        /// my_dept text. Rows of one user that are not adjacent produce separate entries.
        /// </summary>
        private ESRoleUsers _GetUsersFromRs()
        {
            ESRoleUsers x = new ESRoleUsers();
            try
            {
                BOTable tbl = this.SubTable("ES_v_UserRole_0");
                ESRoleUser cur = new ESRoleUser();
                // curUserId starts at 0, so leading rows with UserId 0 are merged into the unused
                // placeholder in cur and yield no entry.
                int curUserId = 0;
                int userId = 0;
                for (int i = 0; i < tbl.RecordNum; i++)
                {
                    userId = tbl.GetFldValue<int>("UserId", i);
                    if (userId != curUserId)
                    {
                        cur = new ESRoleUser();
                        cur.UserId = userId;
                        cur.UserName = tbl.GetFldValue<string>("UserName", i);
                        cur.Login = tbl.GetFldValue<string>("UserLogin", i);
                        cur.DeptScope = tbl.GetFldValue<int>("DeptScope", i);
                        cur.UserDeptId = tbl.GetFldValue<int>("UserDeptId", i);
                        cur.BuiltIn = tbl.GetFldValue<int>("BuiltIn", i)==1;
                        // A scope other than 0, 1 or 2 leaves DeptIds and DeptNames at
                        // ESRoleUser's defaults.
                        switch (cur.DeptScope)
                        {
                            case 0:
                                cur.DeptIds = "";
                                cur.DeptNames = GetErrMsg(ErrCode.all_dept);
                                break;
                            case 1:
                                cur.DeptIds = tbl.GetFldText("DeptId", i);
                                cur.DeptNames = tbl.GetFldValue<string>("DeptName", i);
                                break;
                            case 2:
                                cur.DeptIds = cur.UserDeptId.ToString();
                                cur.DeptNames = GetErrMsg(ErrCode.my_dept);
                                break;
                        }
                        x.Add(cur);
                        curUserId = userId;
                    }
                    else
                    {
                        // Only scope 1 users collect more departments. For scopes 0 and 2, later
                        // rows are ignored.
                        if (cur.DeptScope == 1)
                        {
                            cur.DeptIds = cur.DeptIds + "," + tbl.GetFldText("DeptId", i);
                            cur.DeptNames = cur.DeptNames + "," + tbl.GetFldValue<string>("DeptName", i);
                        }
                    }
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
        /// Reads the role's ACL rows and merges them per ObjType and ObjName. roleId 0 fetches by
        /// the key of the role already in MainTable, as after _GetOne. Any other roleId filters the
        /// view directly. Returns null on a failed fetch or an exception.
        /// </summary>
        public ESRoleAcl GetAcl(int roleId = 0)
        {
            try
            {
                string tblName = "ES_v_RoleAcl";
                BOTable tbl = this.SubTable(tblName);

                // Old rows are cleared first so that they do not mix with the new result.
                tbl.ClearValues();

                bool b = false;
                if (roleId == 0)
                {
                    b = GetSubTableByPk(tblName, 0, false, false);
                }
                else
                {
                    tbl.SetFilter("RoleId", roleId);
                    b = tbl.GetList(false, "", "", false);
                }

                if (!b)
                {
                    return null;
                }
                ESRoleAcl x = new ESRoleAcl();
                ESRoleAclItem item;
                string key = "";
                string objNamesDNext = "";
                string tName = "";
                for (int i = 0; i < tbl.RecordNum; i++)
                {
                    item = new ESRoleAclItem();
                    // The key joins type and name with "||". Rows with the same key merge whatever
                    // their ObjId, and the first row's ObjId, R and W are kept.
                    key = tbl.GetFldText("ObjType", i) + "||" + tbl.GetFldText("ObjName", i);

                    // For a repeated key, only a non-empty TName is appended, comma-separated. For
                    // example, TNames "T1", "T2" and "" for one object give WftNames "T1,T2".
                    if (x.ContainsKey(key))
                    {
                        tName = tbl.GetFldText("TName", i);
                        if (tName != "")
                        {
                            item = x.Item(key);
                            objNamesDNext = item.WftNames;
                            if (objNamesDNext != "")
                            {
                                objNamesDNext += ",";
                            }
                            x.Item(key).WftNames = objNamesDNext + tName;
                        }
                    }
                    else
                    {
                        item.ObjId = tbl.GetFldValue<int>("ObjId", i);
                        item.ObjType = tbl.GetFldValue<int>("ObjType", i);
                        item.ObjName = tbl.GetFldText("ObjName", i);
                        item.R = tbl.GetFldValue<int>("R", i) > 0;
                        item.W = tbl.GetFldValue<int>("W", i) > 0;
                        item.WftNames = tbl.GetFldText("TName", i);
                        x.Add(key, item);
                    }
                }

                return x;
            }
            catch(Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }
        /// <summary>
        /// 查询角色
        /// </summary>
        /// <param name="canAssignOnly"></param>
        /// <returns></returns>
        private bool _GetList(bool canAssignOnly = false,int inDeptId= 0,bool includeSubDept=false,bool includeBuildIn=true)
        {
            try
            {
                if (canAssignOnly)
                {
                    this.MainTable.SetFilter("CanAssign", 1);
                }

                if (m_oConnState.loginInfo.feature <= 5)
                {
                    this.MainTable.SetFilter("BuiltInId", 13, "<>");
                }
                if (!includeBuildIn)
                {
                    this.MainTable.SetFilter("BuiltIn", 0);
                }
                BOTable tblj = this.SubTable("ES_Job");
                if (inDeptId != 0)
                {
                    if (!includeSubDept)
                    {
                        tblj.SetFilter("DeptId", inDeptId);
                    }
                    else
                    {
                        tblj.SetFilter("Path", "." + inDeptId + ".", "like");
                    }
                }
                else
                {
                    tblj.SetFilter("DeptScope", 1);
                }
                return this.GetList(inDeptId == 0, true, "", false);
            }
            catch (Exception ex)
            {

                SetErr(ex);
                return false;
            }

        }
        /// <summary>
        /// 查询不是内置的角色
        /// </summary>
        /// <param name="canAssignOnly"></param>
        /// <returns></returns>
        public ESRoles GetList(bool canAssignOnly = false, string inDeptIds = "", bool includeSubDept = false, bool includeBuildIn = true)
        {
            ClearValues();
            ESRoles x = new ESRoles();
            try
            {
                bool ret = false;
                if (inDeptIds == "")
                {
                    ret = _GetList(canAssignOnly, 0, false,includeBuildIn);
                }
                else
                {
                    string[] ids = inDeptIds.Split(',');
                    for (int i = 0; i < ids.Length; i++)
                    {
                        ret = _GetList(canAssignOnly,int.Parse(ids[i]), includeSubDept, includeBuildIn);
                        if (!ret)
                        {
                            break;
                        }
                    }
                }

                if (!ret)
                {
                    return null;
                }
                ESRole bo;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bo = _GetBO(i);
                    if(!x.ContainsKey(bo.Name))
                    {
                        x.Add(bo.Name, bo);
                    }
                    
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
        /// Fetches the listed role ids through one "in" filter. For example, "4,9,12" sets 4 with
        /// "in" and adds 9 and 12 as further values. "" falls back to the other overload with its
        /// defaults, and a bad number gives null through the catch. Entries are keyed by Name and
        /// also carry Id.
        /// </summary>
        public ESRoles GetList(string roleIds)
        {
            try
            {
                this.ClearFilter();
                if (roleIds == "")
                {
                    return GetList();
                }
                string[] ids = roleIds.Split(',');
                this.MainTable.SetFilter("RoleId", int.Parse(ids[0]), "in");
                for (int i = 1; i < ids.Length; i++)
                {
                    this.MainTable.AddValue2Filter("RoleId", int.Parse(ids[i]));
                }
                if (!this.GetList(true, false, "", false))
                {
                    return null;
                }
                ESRoles x = new ESRoles();
                ESRole bo;
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bo = _GetBO(i);
                    if (!x.ContainsKey(bo.Name))
                        x.Add(bo.Name, bo, bo.Id);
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
        /// Returns those names from the comma list that are missing from MainTable after two
        /// fetches. The first fetch selects listed roles with DeptScope 0; the second selects
        /// DeptScope 1 roles with an ES_Job row for deptId. "" is returned both when every name is
        /// matched and when a fetch fails.
        /// </summary>
        public string RolesNoJobInDept(string roleNames, int deptId)
        {
            if (roleNames == "")
            {
                return "";
            }
            ClearValuesAndFilter();
            string[] names = roleNames.Split(',');
            this.MainTable.SetFilter("RoleName", names[0], "in");
            for (int i = 1; i < names.Length; i++)
            {
                this.MainTable.AddValue2Filter("RoleName", names[i]);
            }
            this.MainTable.SetFilter("DeptScope", 0);
            if (!GetList(true, false, "", false))
            {
                return "";
            }
            this.MainTable.SetFilter("DeptScope", 1);
            BOTable tbl = this.SubTable("ES_Job");
            tbl.SetFilter("DeptId", deptId);
            if (!GetList(false, true, "", false))
            {
                return "";
            }
            // The surrounding commas make the test match whole names, so "A" is not found inside
            // ",AB,". For example, ",A,B,C," with A and C loaded becomes ",B,".
            string sVRoleNames = "," + roleNames + ",";
            string sVRoleName = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                sVRoleName = "," + this.MainTable.GetFldText("RoleName", i) + ",";
                if (sVRoleNames.IndexOf(sVRoleName) >= 0)
                {
                    sVRoleNames = sVRoleNames.Replace(sVRoleName, ",");
                }
            }
            // A single remaining "," means every name was removed. Otherwise the outer commas are
            // stripped, so ",B," becomes "B".
            if (sVRoleNames.Length == 1)
            {
                sVRoleNames = "";
            }
            else
            {
                sVRoleNames = sVRoleNames.Substring(1, sVRoleNames.Length - 2);
            }
            return sVRoleNames;
        }

    



        /// <summary>
        /// Lists every role as RoleId to RoleName after clearing the filter, fetching only those
        /// two columns. Dictionary.Add throws on a repeated RoleId, and the catch turns that into
        /// null.
        /// </summary>
        internal Dictionary<int, string> GetRoleNames()
        {
            try
            {
                this.ClearFilter();
                Dictionary<int, string> helpItems = new Dictionary<int, string>();
                BOTable tblRole = MainTable;
                tblRole.GetList(false, "RoleId,RoleName", "", false, 0, false);
                for (int i = 0; i < tblRole.RecordNum; i++)
                {
                    helpItems.Add(tblRole.GetFldValue<int>("RoleId",i), tblRole.GetFldValue<string>("RoleName", i));
                }
                return helpItems;
            }
            catch(Exception ex)
            {
                SetErr(ex);
                return null;
            }
        }




    }
}
