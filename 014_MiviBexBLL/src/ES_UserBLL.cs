/*
 * Reads users through the data layer. GetUserById answers one special ID without a query, and
 * GetDAUserList attaches roles to each user before removing duplicates by UserId.
 */
using System.Collections.Generic;
using System.Linq;
using MiviBex.DAL;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.BLL 
{
	/// <summary>
	/// 用户
	/// </summary>
	public class ES_UserBLL
    {
        
        /// <summary>
        /// 获得单个实体
        /// </summary>
        public static ES_UserModel GetUserById(int userId)
        {
            // ID -99 returns a new user with an empty role list and does not query the database.
            if (userId == -99)
            {
                return new ES_UserModel()
                { Roles = new ESUserRoles() };
            }
            return ES_UserDAL.GetUserById(userId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// 获得数据分析用户列表
        /// </summary>
		public static List<ES_UserModel> GetDAUserList()
        {
            var list = ES_UserDAL.GetDAUserList(ES_ApplicationBLL.GetDBName());
            foreach (var o in list)
            {
                // Roles are loaded with one query per user in the list.
                o.Roles = ES_UserDAL.GetRoles(ES_ApplicationBLL.GetDBName(), o.UserId);
            }
            // DistinctBy keeps the first entry for each UserId.
            return list.DistinctBy(o=>o.UserId).AsList();
        }
        /// <summary>
        /// Dept绑定用户列表
        /// </summary>
        public static List<ES_UserModel> GetUserListByDeptId(int roleId)
        {
            return ES_UserDAL.GetUserListByDeptId(roleId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Role绑定用户列表
        /// </summary>
		public static List<ES_UserModel> GetUserListByRoleId(int roleId)
        {
            return ES_UserDAL.GetUserListByRoleId(roleId, ES_ApplicationBLL.GetDBName());
        }
    }
}
