/*
 * Holds the state of a system options form as bindable values. The toolkit's source generator
 * turns each [ObservableProperty] field into a public property without the leading underscore
 * (_TimeOut becomes TimeOut) that raises change notifications, so a bound view stays in step. The
 * class is partial so those generated members can join it. Most options pair a checked flag with a
 * text, image or enabled value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;

using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{
	public partial class SysOptionModel : BaseModel
    {
        [ObservableProperty]
        bool _ChkTimeOutChecked;

        /// <summary>
        /// The attribute only guides nullable analysis; the empty-string initializer is what keeps
        /// the value non-null at start.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        string _TimeOut = "";

        [ObservableProperty]
        bool _ChkSavePwdChecked;

        [ObservableProperty]
        bool _ChkShowAutoLoginChecked;

        [ObservableProperty]
        bool _ChkRegUserChecked;

        /// <summary>
        /// Starts true, unlike most flags here, which default to false.
        /// </summary>
        [ObservableProperty]
        bool _ChkRegUserEnabled = true;

        [ObservableProperty]
        bool _ChkEmailRequiredChecked;

        [ObservableProperty]
        bool _ChkEmailNotifyChecked;

        [ObservableProperty]
        bool _ChkAdminCantViewLogChecked;

        [ObservableProperty]
        bool _ChkAdminCantDelLogChecked;

        [ObservableProperty]
        bool _ChkConfChecked;

        [ObservableProperty]
        [NotNull]
        string _ConfText = "";

        [ObservableProperty]
        bool _BtnConfEnabled;

        [ObservableProperty]
        bool _ChkConsolidatedAccountChecked;

        [ObservableProperty]
        bool _ChkConsolidatedAccountEnabled = true;

        [ObservableProperty]
        bool _ChkImageChecked;

        /// <summary>
        /// Null until an image is assigned.
        /// </summary>
        [ObservableProperty]
        Bitmap? _CustomImage;

        [ObservableProperty]
        bool _ChkUrlChecked;

        [ObservableProperty]
        [NotNull]
        string _UrlText = "";

        [ObservableProperty]
        bool _ChkWindowCaptionChecked;

        [ObservableProperty]
        [NotNull]
        string _WindowCaptionText = "";

        [ObservableProperty]
        bool _ChkCustomChecked;

        [ObservableProperty]
        Bitmap? _CustomIcon;

        [ObservableProperty]
        bool _ChkTitleChecked;

        [ObservableProperty]
        [NotNull]
        string _TitleText = "";

        [ObservableProperty]
        bool _ChkHeaderChecked;

        [ObservableProperty]
        [NotNull]
        string _HeaderImageText = "";

        [ObservableProperty]
        bool _ChkAdsChecked;

        [ObservableProperty]
        bool _DirectSqlChecked;

        /// <summary>
        /// Initialized so bindings see an empty list, not null; item changes notify through the
        /// collection, while replacing it notifies through the generated property.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<ComboBoxKeyValue> _AppList = new ObservableCollection<ComboBoxKeyValue>();

        /// <summary>
        /// Null while no entry is selected.
        /// </summary>
        [ObservableProperty]
        ComboBoxKeyValue? _AppListSelected;

        [ObservableProperty]
        bool _ChkHideESHelperChecked;

        /// <summary>
        /// Starts false, unlike the other enabled flags.
        /// </summary>
        [ObservableProperty]
        bool _ChkHideESHelperEnable;
	}
}
