/*
 * Declares the tables the role repository uses. ES_UserRole is the main table, the ES_v_UserRole_0
 * view is a sub-table read for listing, and ES_UserRole_Dept is a writable sub-table with one row
 * per department. The main table keeps the comma-joined DeptIds as text of size 2000 beside those
 * per-department rows.
 */
using CLDBCommon;
using ESBasic;
using System.Data.Common;

namespace ESCore
{
    /// <summary>
    /// ESUserRoleRepo 的摘要说明
    /// </summary>
    public partial class ESUserRoleRepo
    {
        #region 初始化

        /// <summary>
        /// 各ESCore.BO类不需要定义此函数，系统自动生成。
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_UserRole", "", "", "", "", "");//ES_UserRole

            // UserId and RoleId are the only main fields given true in the sixth argument. They
            // form the pair that view rows are grouped by and that department rows link on.
            AddFldInMain("UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "");
            AddFldInMain("RoleId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "");
            AddFldInMain("DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
            AddFldInMain("DeptIds", ESDataTypes.Text, "", "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
            
            
            // Save action none keeps the view out of Add. It carries the joined display columns,
            // such as UserName, DeptName and RoleName, that _GetBO reads.
            AddSubTable("ES_v_UserRole_0", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

            AddFldInSub("ES_v_UserRole_0", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserName", ESDataTypes.Text, GetDisplayName(Enum_DispName.user_name ), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserLogin", ESDataTypes.Text, GetDisplayName(Enum_DispName.user_login ), "", 0, false, CESEnum_SysId.none, false, "", true);

            AddFldInSub("ES_v_UserRole_0", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "DeptName", ESDataTypes.Text,GetDisplayName(Enum_DispName.userRole_deptName ), "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "UserDeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_v_UserRole_0", "RoleName", ESDataTypes.Text,GetDisplayName(Enum_DispName.role_name) , "", 0, false, CESEnum_SysId.none, false, "", true);

            // Save action add_upd makes this table part of Add, which writes the department rows
            // staged by _SetBO.
            AddSubTable("ES_UserRole_Dept", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_UserRole_Dept", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_UserRole_Dept", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
          
            // Department rows link to their main row on the composite key UserId,RoleId, with
            // cascade as the first action and none as the second.
            AddFk("ES_UserRole_Dept", "UserId,RoleId", "UserId,RoleId", Enum_DelAction.cascade, Enum_DelAction.none);


        }
        #endregion
    }
}
