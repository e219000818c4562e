using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    /// <summary>
    /// 公共模型
    /// </summary>
    public partial class BaseModel : ObservableObject
    {
        
        /// <summary>
        /// 当前视图名, 绑定当前工具栏
        /// </summary>
        [ObservableProperty]
        private string _WinTitle = "";
    }
}
