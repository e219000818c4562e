using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ESBasic;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{ 
    /// <summary>
    /// 广告数据模型
    /// </summary>
    public partial class AdsModel : BaseModel
    {
        /// <summary>
        /// 选项卡标识
        /// </summary>
        [ObservableProperty]
        int _TabSelectedIndex;
        /// <summary>
        /// 0窗口1文字
        /// </summary>
        [ObservableProperty]
        bool _WinChecked = true;
        /// <summary>
        /// 增可用
        /// </summary>
        [ObservableProperty]
        bool _AddEnabled = false;
        /// <summary>
        /// 改可用
        /// </summary>
        [ObservableProperty]
        bool _EditEnabled = false;
        /// <summary>
        /// 删可用
        /// </summary>
        [ObservableProperty]
        bool _DelEnabled = false;
        /// <summary>
        /// 上可用
        /// </summary>
        [ObservableProperty]
        bool _UpEnabled = false;
        /// <summary>
        /// 下可用
        /// </summary>
        [ObservableProperty]
        bool _DownEnabled = false;
        /// <summary>
        /// 字体颜色勾选
        /// </summary>
        [ObservableProperty]
        bool _ColorChecked;
        /// <summary>
        /// 字体颜色
        /// </summary>
        [ObservableProperty]
        Avalonia.Media.Color _FontColor;
        /// <summary>
        /// 粗体勾选
        /// </summary>
        [ObservableProperty]
        bool _BlodChecked;
        /// <summary>
        /// 斜体勾选
        /// </summary>
        [ObservableProperty]
        bool _ItalicChecked;
        /// <summary>
        /// 图片和文字的
        /// </summary>
        [ObservableProperty]
        bool _ImgAndTextChecked = false;
        /// <summary>
        /// 图片展示
        /// </summary>
        [ObservableProperty]
        Bitmap _Img;
        /// <summary>
        /// 字体列表
        /// </summary>
        [ObservableProperty]
        ObservableCollection<ComboBoxKeyValue> _FontList = new ObservableCollection<ComboBoxKeyValue>();
        /// <summary>
        /// 字体列表框选择
        /// </summary>
        [ObservableProperty]
        ComboBoxKeyValue _FontListSelected;
        /// <summary>
        /// 字号列表
        /// </summary>
        [ObservableProperty]
        ObservableCollection<ComboBoxKeyValue> _SizeList = new ObservableCollection<ComboBoxKeyValue>();
        /// <summary>
        /// 字号框选择
        /// </summary>
        [ObservableProperty]
        ComboBoxKeyValue _SizeListSelected;
        /// <summary>
        /// 标题
        /// </summary>
        [ObservableProperty]
        string _Title = "";
        /// <summary>
        /// 窗口大小
        /// </summary>
        [ObservableProperty]
        string _SizeText = "(100*100)";
        /// <summary>
        /// 描述
        /// </summary>
        [ObservableProperty]
        string _Desc = "";
        /// <summary>
        /// 跳转链接
        /// </summary>
        [ObservableProperty]
        string _Link = "";
        /// <summary>
        /// 描述可用
        /// </summary>
        [ObservableProperty]
        bool _DescEnabled = true;
        /// <summary>
        /// 样式可用
        /// </summary>
        [ObservableProperty]
        bool _BtnTitleStyleEnabled = true;
    }
}
