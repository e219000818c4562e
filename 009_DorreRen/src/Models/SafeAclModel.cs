using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{
    /// <summary>
    /// 权限管理-分配菜单界面绑定类
    /// </summary>
    public partial class SafeAclModel: BaseModel
    {
        /// <summary>
        /// Defaults to true, so a new model starts with all-scope read/write selected before any
        /// department or role choice is made. The CommunityToolkit generator turns each underscored
        /// field into a public property without the leading underscore, and bindings must use that
        /// name.
        /// </summary>
        [ObservableProperty]
        private bool _RWTypeAll=true;
        /// <summary>
        /// 读写权限-类型下拉
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _RWDeptSelected;
        /// <summary>
        /// 读写权限-角色权限
        /// </summary>
        [ObservableProperty]
        private bool _RWRole;
        /// <summary>
        /// 是否有编辑权限
        /// </summary>
        [ObservableProperty]
        private bool _HasDesignAuth;
        /// <summary>
        /// Defaults to true while DesignType_1 and DesignType_2 default to false, so exactly one of
        /// the three edit types starts selected. Nothing in this class keeps them exclusive after
        /// that, so the view has to enforce it, for example with radio buttons in one group.
        /// </summary>
        [ObservableProperty]
        private bool _DesignType_0 = true;
        /// <summary>
        /// 编辑-用户
        /// </summary>
        [ObservableProperty]
        private bool _DesignType_1;
        /// <summary>
        /// 编辑-角色
        /// </summary>
        [ObservableProperty]
        private bool _DesignType_2;
        /// <summary>
        /// 编辑-单位
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _DgnDeptSelected;
        /// <summary>
        /// 排除管理员
        /// </summary>
        [ObservableProperty]
        private bool _ExcludeAdmin;
        #region 添加权限项
        /// <summary>
        /// 配置-配置权限是否选中
        /// </summary>
        [ObservableProperty]
        private bool _DesignAllChecked;
        /// <summary>
        /// 配置-查看权限是否选中
        /// </summary>
        [ObservableProperty]
        private bool _DesignAllViewChecked;
        /// <summary>
        /// 配置-调用API权限是否选中
        /// </summary>
        [ObservableProperty]
        private bool _DesignAllApiChecked ;
        /// <summary>
        /// 配置-已选择编辑用户ID拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllUserIds = "";
        /// <summary>
        /// 配置-查看已选择编辑用户ID拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllViewUserIds = "";
        /// <summary>
        /// 配置-调用API已选择编辑用户ID拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllApiUserIds = "";
        /// <summary>
        /// 配置-已选择编辑用户Name拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllUserNames = "";
        /// <summary>
        /// 配置-查看已选择编辑用户Name拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllViewUserNames = "";
        /// <summary>
        /// 配置-调用API已选择编辑用户Name拼接形式（解决中文多选问题）
        /// </summary>
        [ObservableProperty]
        private string _DesignAllApiUserNames = "";
        /// <summary>
        /// 编辑-单位列表
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _DgnDeptList=new();
        #endregion

        #region 添加授予项
        /// <summary>
        /// 读写权限-单位列表
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _RWDeptList= new();
        #endregion
    }
}
