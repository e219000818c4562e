/*
 * Holds password-policy settings as bindable state: the toolkit's ObservableProperty generator
 * turns each underscored field into a public notifying property, such as PwdMinLen, that a view
 * can bind to. Most limits come as a bool toggle paired with a string value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class SafePwdModel : BaseModel
{
    [ObservableProperty]
    private bool _PwdMinLenChecked;

    /// <summary>
    /// Kept as text, starting empty rather than null, so an input box binds directly; nothing here
    /// parses it.
    /// </summary>
    [ObservableProperty]
    private string _PwdMinLen = "";

    [ObservableProperty]
    private bool _PwdMaxDayChecked;

    [ObservableProperty]
    private string _PwdMaxDay = "";

    [ObservableProperty]
    private bool _PwdCaseMixed;

    [ObservableProperty]
    private bool _PwdNumCharMixed;

    [ObservableProperty]
    private bool _PwdHasSpecialChar;

    [ObservableProperty]
    private bool _PwdCycleChecked;

    [ObservableProperty]
    private string _PwdCycle = "";

    [ObservableProperty]
    private bool _ErrTimesAllowedChecked;

    [ObservableProperty]
    private string _ErrTimesAllowed = "";

    [ObservableProperty]
    private bool _AwakeAutomatically;

    [ObservableProperty]
    private string _SleepMinutes = "";

    [ObservableProperty]
    private bool _ChgPwdAtFstLogin;

    [ObservableProperty]
    private bool _ResetPwdBySMSEnable;

    [ObservableProperty]
    private bool _ResetPwdBySMS;

    [ObservableProperty]
    private bool _PwdExpNotLogin;

    /// <summary>
    /// Starts true, while every other flag here starts false.
    /// </summary>
    [ObservableProperty]
    private bool _TabControlEnable = true;
}
