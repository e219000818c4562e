/*
 * Reads user records. GetUserById loads one ES_User row and then attaches that user's ES_UserRole
 * rows through GetRoles. The list methods read user views to list users with BuiltInId 13, users
 * in a department subtree, or users holding a role. Every method logs a failure and returns null
 * instead of throwing.
 */
namespace MiviBex.DAL
{
    using System;
    using System.Collections.Generic;
    using MiviBex.Model;
    using MiviBex.Common;

    /// <summary>
    /// 数据操作类:ESUser
    /// </summary>
    public class ES_UserDAL
    {
        #region 单表查询
        /// <summary>
        /// 根据指定条件查询一实体
        /// </summary>
        public static ES_UserModel GetUserById(int userId, string dbName)
        {
            // {0} marks the two places around Domain where string.Format below inserts the quote
            // character. The user is then selected by the @UserId parameter.
            string sqlText = "select UserId, UType, BuiltIn, DeptId, FirstName, LastName, UserName, DispName, UserLogin, UserPwd, MobilePhone, Email, PwdDate, AccState, RegState, LockDate, {0}Domain{0}, LdDn, IpList, SynLogin, IsOuter, OCompany, OAddress, OZipCode, OTelephone, PwdNoChange, UseOTPAuth, OTPTokenId, NoAgent, ImId, ImSignature, AddPwd, RoleNames, LoginCheckType, FpGathered, SmsVerify, SmsVCode, SmsVCodeTime, LstLoginTime, WxAccount, UserToken, ExitOnNewLogin, OrdNum, WxUserId, DingUserId  \t\t\r\n\t\t\t\t    \t from ES_User  with (nolock)  Where UserId=@UserId";
            try
            {
                // On MySQL, Domain is wrapped in double quotes. On every other DBMS the
                // placeholder becomes empty and the column name stays bare.
                sqlText = string.Format(sqlText, DBFactory.DBMSType == CLDBCommon.DBMSTypes.MySQL ? "\"" : "");
                ES_UserModel m = DBWrapper.GetModel<ES_UserModel>(sqlText, dbName, new { UserId = userId } );
                if (m != null)
                {
                    // Roles are loaded only for a user that was found. GetRoles returns null on
                    // failure, so a found user can still come back with Roles null.
                    m.Roles = GetRoles(dbName, userId);
                }
                return m;
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUserById.Get=>tokenId:" + userId.ToString() , ex);
            }
            return null;
        }
        /// <summary>
        /// 获取独立授权
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static ESUserRoles  GetRoles(string dbName, int userId)
        {
            string sqlText = @"select * from ES_UserRole Where UserId=@UserId";
            try
            {
                // Every column of ES_UserRole is mapped onto ESUserRole. A non-null list, even an
                // empty one, is copied into a new ESUserRoles. A null list or an exception gives
                // null.
                var roles = DBWrapper.GetList<ESUserRole>(sqlText, dbName, new { UserId = userId } );
                if(roles != null)
                {
                    ESUserRoles rs = new ESUserRoles();
                    rs.AddRange(roles);
                    return rs;
                }               
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetRoles.Get=>tokenId:" + userId.ToString(), ex);
            }
            return null;
        }
        #endregion

        #region 列表查询
        /// <summary>
        /// 获取活动表
        /// </summary>
        public static List<ES_UserModel> GetDAUserList(string dbName)
        {
            // Rows come from the ES_v_UserRole view, limited to BuiltInId 13.
            string sqlText = "select UserId, DeptId, UserName, UserLogin, UType, BuiltIn, DeptNo, DeptName, DeptFullName, RoleId, RoleName, RoleBuiltIn, BuiltInId, Path, DeptScope, DispName, UserDeptId, AccState, OrdNum, UserDeptName    \r\n\t\t\t\t     \t  from ES_v_UserRole  with (nolock)  Where BuiltInId=13";
            try
            {
                return DBWrapper.GetList<ES_UserModel>(sqlText, dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUserById.GetDataAnalysisUser", ex);
            }
            return null;
        }
        public static List<ES_UserModel> GetUserListByDeptId(int deptId, string dbName)
        {
            // For deptId 12, the subquery keeps departments whose path contains ".12.", so
            // ".3.12.40." matches and ".3.112." does not. A deptId of 0 or below drops the path
            // condition and lists users of every department in ES_v_Dept. The id is written into
            // the text as digits.
            string sqlText = "select UserId, UType, BuiltIn, DeptId, FirstName, LastName, UserName, DispName, UserLogin, DeptNo, DeptName, DeptFullName, Path \r\n                          from ES_v_User where DeptId in (SELECT DeptId FROM ES_v_Dept  " + (deptId > 0 ? " where path like '%." + deptId.ToString() + ".%' ESCAPE '''' " : "") + ")";
            try
            {
                return DBWrapper.GetList<ES_UserModel>(sqlText, dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUserById.GetUserListByDeptId", ex);
            }
            return null;
        }
        public static List<ES_UserModel> GetUserListByRoleId(int roleId, string dbName)
        {
            // distinct collapses identical rows that the view returns for this role. roleId is
            // written into the text as an integer literal.
            string sqlText = "SELECT  distinct USERId, username, UType, BuiltIn, RoleName,DeptScope,DispName,UserDeptName  \r\n                          FROM ES_v_UserRole  Where RoleId = " + roleId.ToString();
            try
            {
                return DBWrapper.GetList<ES_UserModel>(sqlText, dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUserById.GetUserListByDeptId", ex);
            }
            return null;
        }
        #endregion
    }
}
