/*
 * Turns rows of the ES_v_UserRole_0 view into ESUserRole objects, and turns such objects back into
 * ES_UserRole main rows plus one ES_UserRole_Dept row per department. Reading groups consecutive
 * view rows of the same user and role into one object and joins their department ids and names
 * with commas. Writing splits DeptIds back into separate rows. The constructor runs Init_ so the
 * table layout exists before any call.
 */
using System;

using CLDBCommon;
using ESBasic;

namespace ESCore
{
    /// <summary>
    /// ESUserRoleRepo 的摘要说明
    /// </summary>
    public partial  class ESUserRoleRepo : BOSet
    {
        private const int cstErrStart = 1200;

        /// <summary>
        /// These values are message numbers passed to GetErrMsg to get the display text for the
        /// all-departments and own-department scopes.
        /// </summary>
        private enum ErrCode : int
        {
            Undefined = -1,
            all_dept = 1232,
            my_dept = 1233,
        }

        public ESUserRoleRepo()
        {
            Init_();
        }

        #region 方法定义

        /// <summary>
        /// 转成BO 对象。
        /// </summary>
        /// <returns></returns>
        private ESUserRoles _GetBO()
        {
            ESUserRoles us = new ESUserRoles();
            try
            {
                //注意，这里访问的是SubTable("ES_v_UserRole_0") ， 即视图。
                BOTable subTable = SubTable("ES_v_UserRole_0");

                // u starts as an unattached placeholder and is replaced whenever the UserId/RoleId
                // pair changes. The grouping depends on GetList sorting the view by UserId,RoleId.
                ESUserRole u = new ESUserRole();
                int lastRoleId = 0;
                int lastUserId = 0;
                int roleId = 0;
                int userId = 0;
                for (int i = 0; i < subTable.RecordNum; i++)
                {
                    userId = subTable.GetFldValue<int>("UserId", i, false);
                    roleId = subTable.GetFldValue<int>("RoleId", i, false);
                    //判断与最后一个不同。
                    if (roleId != lastRoleId || userId != lastUserId)
                    {
                        u = new ESUserRole();
                        u.UserId = userId;
                        u.RoleId = roleId;
                        u.UserName = subTable.GetFldValue<string>("UserName", i, false);
                        u.Login = subTable.GetFldValue<string>("UserLogin", i, false);
                        u.DeptScope = subTable.GetFldValue<int>("DeptScope", i, false);
                        u.UserDeptId = subTable.GetFldValue<int>("UserDeptId", i, false);
                        u.RoleName = subTable.GetFldValue<string>("RoleName", i, false);
                        // Scope 0 shows the all-departments text with no ids, 1 uses the listed
                        // departments, and 2 uses the user's own department id. Any other value
                        // leaves DeptIds and DeptNames empty.
                        switch (u.DeptScope)
                        {
                            case 0:
                                u.DeptIds = "";
                                u.DeptNames = GetErrMsg((int)ErrCode.all_dept);
                                break;
                            case 1:
                                u.DeptIds = subTable.GetFldText("DeptId", i);
                                u.DeptNames = subTable.GetFldValue<string>("DeptName", i, false);
                                break;
                            case 2:
                                u.DeptIds = u.UserDeptId.ToString();
                                u.DeptNames = GetErrMsg((int)ErrCode.my_dept);
                                break;
                        }
                        us.Add(u);
                        lastRoleId = roleId;
                        lastUserId = userId;
                    }
                    else
                    {
                        // Further rows for the same pair add departments only under scope 1; for
                        // example rows (user 5, role 2, dept 10) and (5, 2, dept 11) give DeptIds
                        // "10,11".
                        if (u.DeptScope == 1)
                        {
                            u.DeptIds = u.DeptIds + "," + subTable.GetFldText("DeptId", i);
                            u.DeptNames = u.DeptNames + "," + subTable.GetFldValue<string>("DeptName", i, false);
                        }
                    }
                }

                return us;

            }
            catch (Exception ee)
            {
                // On an exception the error is recorded and null is returned instead of a partial
                // list.
                this.SetErr(ee);
                return null;
            }

        }

        protected override void GetBO_() { }

        /// <summary>
        /// Clears previous values and the department sub-table, then adds one main record per item
        /// at index i. DeptIds is kept only for scope 1.
        /// </summary>
        private void _SetBO(ESUserRoles xs)
        {
            ClearValues();
            BOTable subTable = SubTable("ES_UserRole_Dept");
            subTable.ClearValues();

            ESUserRole u;
            for (int i = 0; i < xs.Count; i++)
            {
                u = xs[i];
                MainTable.AddNewRecord();

                MainTable.SetFldValue("RoleId", u.RoleId, i);
                MainTable.SetFldValue("UserId", u.UserId, i);
                MainTable.SetFldValue("DeptScope", u.DeptScope, i);
                MainTable.SetFldValue("DeptIds", u.DeptScope == 1 ? u.DeptIds : "", i);
                if (u.DeptScope == 1 && !string.IsNullOrEmpty(u.DeptIds))
                {
                    // Empty entries are dropped and non-integer entries skipped, so "10,,x,11"
                    // produces dept rows 10 and 11, each carrying the same UserId, RoleId and
                    // scope.
                    string[] deptId = u.DeptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int dId = 0;
                    foreach (var d in deptId)
                    {
                        if (int.TryParse(d, out dId))
                        {
                            int index = subTable.AddNewRecord();
                            subTable.SetFldValue("UserId", u.UserId, index);
                            subTable.SetFldValue("RoleId", u.RoleId, index);
                            subTable.SetFldValue("DeptScope", u.DeptScope, index);
                            subTable.SetFldValue("DeptId", dId, index);
                        }
                    }
                }



            }
        }

        protected override void SetBO_() { }

        #endregion
    }
}
