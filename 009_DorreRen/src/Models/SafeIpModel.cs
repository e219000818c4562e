using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    /// <summary>
    /// 权限管理-IP安全添加界面绑定类
    /// </summary>
    public partial class SafeIpModel: BaseModel
    {
        /// <summary>
        /// 是否单IP
        /// </summary>
        [ObservableProperty]
        private bool _IpChecked;
        /// <summary>
        /// IP地址
        /// </summary>
        [ObservableProperty]
        private string _Ip = "";
    }
}
