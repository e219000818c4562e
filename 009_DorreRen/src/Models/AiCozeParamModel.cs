using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    /// <summary>
    /// ai-coze参数
    /// </summary>
    public partial class AiCozeParamModel : BaseModel
    {
        /// <summary>
        /// 名称
        /// </summary>
        [ObservableProperty]
        string _Name="";
        /// <summary>
        /// 智能体BotId
        /// </summary>
        [ObservableProperty]
        string _BotId="";
        /// <summary>
        /// 个人令牌
        /// </summary>
        [ObservableProperty]
        string _Pat="";
    }
}
