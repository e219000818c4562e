using CLDBCommon;

namespace GARNEDOR.VeltaTra
{
    public class ESRole : BOItem
    {
        /// <summary> 标识 </summary>
        public int Id { get; set; }
        /// <summary> 原标识 </summary>
        public int Id_0 { get; set; }

        /// <summary> 名称 </summary>
        public string Name { get; set; }
        /// <summary> 原名称 </summary>
        public string Name_0 { get; set; }
        /// <summary> 描述 </summary>
        public string Description { get; set; }
        /// <summary> 是否内置组 </summary>
        public bool BuiltIn { get; set; }
        /// <summary> 内置组标识 </summary>
        public int BuiltInId { get; set; }
        /// <summary> 所属类别组 </summary>
        public int ClassId { get; set; }
        /// <summary> 类别全称 </summary>
        public string ClassFullName { get; set; }
        /// <summary> 路径 </summary>
        public string Path { get; set; }
        /// <summary> 是否可分配 </summary>
        public bool CanAssign { get; set; }

        /// <summary> 是否包含上级角色 </summary>
        public bool HasSuperRole { get; set; }
        /// <summary> 上级角色ID </summary>
        public int SuperRoleId { get; set; }
        /// <summary> 上级角色名称 </summary>
        public string SuperRoleName { get; set; }
        /// <summary> 上级部门机构类型 </summary>
        public int SuperDeptType { get; set; }
        /// <summary> 上级部门机构ID </summary>
        public int SuperDeptId { get; set; }
        /// <summary> 上级部门机构名称 </summary>
        public string SuperDeptName { get; set; }
        /// <summary> 是否限定机构 </summary>
        public int RestrictDept { get; set; }
        /// <summary> 限定的机构范围ID，逗号分开 </summary>
        public string RestrictDeptIds { get; set; }
        /// <summary> 限定的机构范围显示名称，逗号分开 </summary>
        public string RestrictDeptNames { get; set; }

        /// <summary> 人员列表 </summary>
        public ESRoleUsers Users
        {
            get { return m_oAuthUsers; }
            set { m_oAuthUsers = value; }
        }
        /// <summary> 人员列表 </summary>
        private ESRoleUsers m_oAuthUsers = new ESRoleUsers();

        /// <summary>
        /// 新建角色
        /// </summary>
        public ESRole()
        {
            Name = "";
            Name_0 = "";
            Id = 0;
            Id_0 = 0;
            BuiltIn = false;
            BuiltInId = 0;
            ClassId = 0;
            ClassFullName = "";
            Path = "";
            // New roles can be assigned by default. Every other flag and id starts at zero or
            // empty.
            CanAssign = true;
            HasSuperRole = false;
            SuperRoleId = 0;
            SuperRoleName = "";
            SuperDeptType = 0;
            SuperDeptId = 0;
            SuperDeptName = "";
            // An integer, not a bool, so it may carry more than two states. RestrictDeptIds and
            // RestrictDeptNames are comma-separated lists, expected to stay in the same order.
            RestrictDept = 0;
            RestrictDeptIds = "";
            RestrictDeptNames = "";
        }

        /// <summary>
        /// After a save, the current Id and Name become the "original" values, and the object is
        /// marked as stored. Later changes are compared against these.
        /// </summary>
        internal override void AfterSave_()
        {
            Id_0 = Id;
            Name_0 = Name;
            ExistsInDB = true;
        }
    }

    public class ESRoles : BOList<ESRole>
    {
        public ESRoles()
        {
        }
    }

    /// <summary> 角色的用户 类 </summary>
    public class ESRoleUser
    {
        /// <summary> 用户标识 </summary>
        public int UserId { get; set; }
        /// <summary> 用户姓名 </summary>
        public string UserName { get; set; }
        /// <summary> 账号 </summary>
        public string Login { get; set; }
        /// <summary> 是否内建对象 </summary>
        public bool BuiltIn { get; set; }
        /// <summary> 角色在成员上的数据权限范围（见CESEnum_RoleInUserDataScopeType） </summary>
        public int DeptScope { get; set; }
        /// <summary> 数据权限范围名称：可能有多个，以逗号分开 </summary>
        public string DeptNames { get; set; }
        /// <summary> 数据权限范围标识 </summary>
        public string DeptIds { get; set; }
        /// <summary> 成员的被角色应用的主管部机构门标识 </summary>
        public int UserDeptId { get; set; }

        public ESRoleUser()
        {
            UserId = 0;
            UserName = "";
            Login = "";
            BuiltIn = false;
            // 0 is the default value. Its meaning comes from CESEnum_RoleInUserDataScopeType.
            DeptScope = 0;
            // DeptIds and DeptNames are parallel comma-separated lists, empty when there is no
            // scope.
            DeptIds = "";
            DeptNames = "";
            UserDeptId = 0;
        }
    }

    /// <summary>
    /// 角色的用户类
    /// </summary>
    public class ESRoleUsers : BOList<ESRoleUser>
    {
        public ESRoleUsers()
        {
        }
    }

    /// <summary> 角色的查-删权限类型 类 </summary>
    public class ESRoleAclItem
    {
        public int ObjType { get; set; }
        public string ObjTypeName { get; set; }
        public int ObjId { get; set; }
        public string ObjName { get; set; }
        /// <summary>
        /// Read and write flags for one object. Both start false, so a new item grants nothing
        /// until set.
        /// </summary>
        public bool R { get; set; }
        public bool W { get; set; }
        public string WftNames { get; set; }

        public ESRoleAclItem()
        {
            ObjId = 0;
            ObjType = 0;
            ObjTypeName = "";
            ObjName = "";
            R = false;
            W = false;
            WftNames = "";
        }
    }

    /// <summary> 角色的查-删类型权限列表 类 </summary>
    public class ESRoleAcl : BOList<ESRoleAclItem>
    {
        public ESRoleAcl()
        {
        }
    }
}
