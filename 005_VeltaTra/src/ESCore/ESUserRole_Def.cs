/*
 * Defines the data object for one user-role assignment and its list type. DeptIds and DeptNames
 * are comma-joined lists whose meaning depends on DeptScope.
 */
using ESBasic;

using CLDBCommon;
namespace ESCore
{
    //定义一个BO类，一般会放到NameSpace.BO中，这里为了方便，直接放在这里。

    /// <summary>
    /// ESUserRole：ES_UserRole的数据对象
    /// </summary>
    public class ESUserRole : BOItem
    {
        #region 属性定义

        public int UserId		;
        public int UserDeptId		; //所属部门
        public bool BuiltIn = false;
        public int RoleId		;
        public bool RoleBuiltIn = false;
        /// <summary>
        /// The repository handles three values: 0 for all departments, 1 for the listed
        /// departments, and 2 for the user's own department.
        /// </summary>
        public int DeptScope	;
        public string UserName = "" ;
        public string Login = "" ; //用户登录名
        public string RoleName = "" ;
        public string DeptIds = "" ;
        public string DeptNames = "" ;

        #endregion

        public ESUserRole()
        {
        }

        #region 重载定义

        internal override void AfterSave_()
        {

        }//保存完成后调用。


        #endregion
    }

    /// <summary>
    /// ESUserRoles 的摘要说明
    /// </summary>
    public class ESUserRoles : BOList<ESUserRole>
    {
        public ESUserRoles()
        {
        }

        /// <summary>
        /// Overwrites UserId on every item in the list.
        /// </summary>
        public void SetUserId(int id)
        {
            foreach (ESUserRole u in this)
            {
                u.UserId = id;
            }
        }
    }

}
