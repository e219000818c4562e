namespace DorreRen.Models
{
    using System.Collections.ObjectModel;
    using CommunityToolkit.Mvvm.ComponentModel;
    /// <summary>
    /// Sms平台Url。
    /// </summary>
    public partial class SmsMakeUrlModel : BaseModel
    {
        /// <summary>
        /// 公司名
        /// </summary>
        [ObservableProperty]
        private string _Company = "";
        /// <summary>
        /// 视讯用户ID
        /// </summary>
        [ObservableProperty]
        private string _User5 = "";
        /// <summary>
        /// 视讯签名
        /// </summary>
        [ObservableProperty]
        private string _Sign = "";
        /// <summary>
        /// 视讯密码
        /// </summary>
        [ObservableProperty]
        private string _Pwd5 = "";
        /// <summary>
        /// 用户
        /// </summary>
        [ObservableProperty]
        private string _User = "";
        /// <summary>
        /// 密码
        /// </summary>
        [ObservableProperty]
        private string _Pwd = "";
        /// <summary>
        /// UI
        /// </summary>
        [ObservableProperty]
        private string _LblKey = "Key Id：";
        /// <summary>
        /// Label text shown beside the secret field; it is an observable property, so it can be
        /// swapped at runtime when the chosen provider needs a different caption.
        /// </summary>
        [ObservableProperty]
        private string _LblSecret = "Key Secert：";
        /// <summary>
        /// Caption for the SdkAppId input, changeable per provider like the other labels.
        /// </summary>
        [ObservableProperty]
        private string _LblSmsSdkAppId = "SdkAppId：";
        /// <summary>
        /// Caption for the region input, changeable per provider like the other labels.
        /// </summary>
        [ObservableProperty]
        private string _LblRegion = "Region：";
        /// <summary>
        /// 腾讯Key
        /// </summary>
        [ObservableProperty]
        private string _Key = "";
        /// <summary>
        /// 腾讯Secret
        /// </summary>
        [ObservableProperty]
        private string _Secret = "";
        /// <summary>
        /// 腾讯Sign
        /// </summary>
        [ObservableProperty]
        private string _SmsSign = "";
        /// <summary>
        /// 腾讯Tmp
        /// </summary>
        [ObservableProperty]
        private string _SmsTmp = "";
        /// <summary>
        /// 腾讯SdkAppId
        /// </summary>
        [ObservableProperty]
        private string _SmsSdkAppId = "";
        /// <summary>
        /// 腾讯Region
        /// </summary>
        [ObservableProperty]
        private string _Region = "";
        /// <summary>
        /// 0：腾讯 
        /// 5：华夏
        /// 6：移动
        /// 7：泰尔,组合平台
        /// </summary>
        [ObservableProperty]
        private bool _Panel0Visible = true;
        /// <summary>
        /// 5：网益,华夏
        /// </summary>
        [ObservableProperty]
        private bool _Panel5Visible;
        /// <summary>
        /// 6：中移动
        /// </summary>
        [ObservableProperty]
        private bool _Panel6Visible;
        /// <summary>
        /// 7:泰尔,组合平台
        /// </summary>
        [ObservableProperty]
        private bool _Panel7Visible;
        /// <summary>
        /// Provider choices for the combo box; the list starts empty and is filled elsewhere, so a
        /// freshly built model offers no providers.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _SmsPlatformList = new ObservableCollection<ComboBoxKeyValue>();
        /// <summary>
        /// Starts null because no initializer sets it, and stays null until something assigns it,
        /// so readers must handle the no-selection case.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _SmsPlatformListSelected;
    }   
}
