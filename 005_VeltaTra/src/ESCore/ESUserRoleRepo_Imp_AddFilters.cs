/*
 * Public entry points that read and replace role assignments for a user or a role. GetList filters
 * the read-only view and hands the sorted rows to _GetBO. Save stages new rows with _SetBO,
 * deletes the existing rows that match the id and adds the staged ones inside one transaction.
 * DeleteGlobalUserRoles removes every main-table row of one user.
 */
using System;
using CLDBCommon;

namespace ESCore
{
    /// <summary>
    /// ESUserRoleRepo 的摘要说明
    /// </summary>
    public partial class ESUserRoleRepo 
    {
        #region 公开方法

        /// <summary>
        /// 得到一个用户或角色的角色列表。byUser=true：id是UserId，否则是RoleId.
        /// </summary>
        /// <returns></returns>
        public ESUserRoles GetList(int id, bool byUser = false, bool byRole = false)
        {
            ESUserRoles xs = new ESUserRoles();

            BOTable table = SubTable("ES_v_UserRole_0");

            
            // Whenever byUser is false the filter is on RoleId, so byRole does not change the
            // result. The sort on UserId,RoleId is what the grouping in _GetBO relies on.
            if (byUser)
            {
                table.SetFilter("UserId", id);
            }
            else
            {
                table.SetFilter("RoleId", id);
            }

            // If the query fails, the view's error description is recorded and null is returned.
            if (!table.GetList(false, "", "UserId,RoleId"))
            {
                this.SetErr("Error in ESUserRoles.GetList: " + table.ErrDescription);
                return null;
            }

            return this._GetBO();

        }
        /// <summary>
        /// 注意：子表是 ES_v_UserRole_0，保存时需要转移到ES_UserRole_Dept
        /// </summary>
        /// <returns></returns>
        public bool Save(string id, ESUserRoles xs, bool byUser = false, bool byRole = false)
        {
            bool existTransation = false;
            try
            {
                string s = "";
                for (int i = 0; i < xs.Count; i++)
                {
                    s += "," + (byUser?xs[i].UserName:xs[i].RoleName);
                }
                if (s != "")
                {
                    s = s.Substring(1);
                }

               

                // At least one of byUser and byRole must be true, because the delete below is
                // limited only by these filters. With both set, a row must match the id on UserId
                // and on RoleId.
                if (!byUser && !byRole)
                {
                    this.SetErr("Error in ESUserRoles.Save: byUser or byRole must be set.");
                    return false;
                }
                // New rows are staged before the transaction starts. The main-table filter is then
                // cleared so only the id filters apply to the delete.
                _SetBO(xs);
                BeginTrans(ref existTransation);
                MainTable.ClearFilter();
                // byUser filters the delete by UserId, byRole by RoleId.
                if (byUser)
                {
                    MainTable.SetFilter("UserId", id);
                }

                if (byRole)
                {
                    MainTable.SetFilter("RoleId", id);
                }
                // Existing rows are deleted first and the staged rows added afterwards, so the
                // saved list replaces the old one. Either failure returns false without
                // committing, and EndTrans in finally runs on every path.
                if (!Delete(false, true, true))
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                } 
                if (!Add(true, "", false))
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref existTransation);
            }
            catch (System.Exception ee)
            {
                    this.SetErr(ee);
                    return false;
            }
            finally
            {
                this.EndTrans(existTransation);
            }
        }

        /// <summary>
        /// 清除某个用户的所有全局角色。
        /// </summary>
        /// <param name="uId"></param>
        /// <param name="dba"></param>
        /// <returns></returns>
        public bool DeleteGlobalUserRoles(string uId, IDBAccessor dba = null)
        {
            bool existTransation = false;
            try
            {
                //先删除系统中已经存在的该用户某些角色，insert 无法更改原来的内容
                MainTable.SetFilter("UserId", uId);//全局角色

                // Deletes every ES_UserRole row with this UserId. A failed delete returns false
                // without committing.
                BeginTrans(ref existTransation);
                if (!Delete(true, false, true))
                {
                    return false;
                }
                return CommitTrans(ref existTransation);

            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                EndTrans(existTransation);

            }

        }
        #endregion
    }
}
