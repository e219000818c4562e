/*
 * Holds bindable state for a screen with import-source choices, a file path, department and user
 * handling options, three tab items, and previous/next/cancel buttons. CommunityToolkit's source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications, so the class must stay partial.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class ImportUserModel : BaseModel
{
    /// <summary>
    /// The generated property drops the leading underscore, giving names such as SrcFileVisible.
    /// </summary>
    [ObservableProperty]
    private bool _SrcFileVisible = true;
    [ObservableProperty]
    private bool _SrcAppVisible;

    [ObservableProperty]
    private string _SelectFile = "";

    [ObservableProperty]
    private bool _CreateDeptNoExistChecked = true;

    /// <summary>
    /// Each three-flag group starts with only its second option set.
    /// </summary>
    [ObservableProperty]
    private bool _SameDeptOp1;
    [ObservableProperty]
    private bool _SameDeptOp2 = true;
    [ObservableProperty]
    private bool _SameDeptOp3;
    [ObservableProperty]
    private bool _SameUserOp1;
    [ObservableProperty]
    private bool _SameUserOp2 = true;
    [ObservableProperty]
    private bool _SameUserOp3;

    /// <summary>
    /// Index starts at 0, while all three tab visibility flags start false.
    /// </summary>
    [ObservableProperty]
    private int _TabSelectedIndex;
    [ObservableProperty]
    private bool _TabItem0Visible;
    [ObservableProperty]
    private bool _TabItem1Visible;
    [ObservableProperty]
    private bool _TabItem2Visible;

    [ObservableProperty]
    private bool _BtnPrevVisible;
    [ObservableProperty]
    private bool _BtnPrevEnabled = true;
    [ObservableProperty]
    private bool _BtnNextEnabled = true;
    [ObservableProperty]
    private string _BtnNextContent = "";
    [ObservableProperty]
    private bool _BtnCancelEnabled = true;

    /// <summary>
    /// Lists start empty rather than null; their matching Selected fields stay null until assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _ImportSrcList = new();
    [ObservableProperty]
    private ComboBoxKeyValue _ImportSrcListSelected;
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _SameDeptTypeList = new();
    [ObservableProperty]
    private ComboBoxKeyValue _SameDeptTypeListSelected;
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _SameUserTypeList = new();
    [ObservableProperty]
    private ComboBoxKeyValue _SameUserTypeListSelected;
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _AppList = new();
    [ObservableProperty]
    private ComboBoxKeyValue _AppListSelected;
}
