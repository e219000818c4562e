/*
 * Holds settings state as private fields marked ObservableProperty, which the CommunityToolkit
 * source generator turns into public properties named without the leading underscore that raise
 * change notifications, so bound views update when values are set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class ImModel : BaseModel
{
    [ObservableProperty]
    private bool _ImChecked = false;

    [ObservableProperty]
    private string _ImConnIpPort = "";

    [ObservableProperty]
    private string _ImListenPort = "";

    [ObservableProperty]
    private bool _ETalkChecked = false;

    /// <summary>
    /// No initializer, so this starts false, as does RemainingMsgActionEnabled.
    /// </summary>
    [ObservableProperty]
    private bool _ETalkEnabled;

    [ObservableProperty]
    private bool _ImFileSendChecked = false;

    [ObservableProperty]
    private bool _ImScreenShotChecked = false;

    [ObservableProperty]
    private bool _ClientChecked = false;

    [ObservableProperty]
    private bool _WxChecked = false;

    [ObservableProperty]
    private bool _DingChecked = false;

    [ObservableProperty]
    private bool _FsChecked = false;

    /// <summary>
    /// The three Visible flags start true, unlike the Checked flags.
    /// </summary>
    [ObservableProperty]
    private bool _WxVisible = true;

    [ObservableProperty]
    private bool _DingVisible = true;

    [ObservableProperty]
    private bool _FsVisible = true;

    [ObservableProperty]
    private bool _RemainingMsgActionChecked = false;

    [ObservableProperty]
    private bool _RemainingMsgActionEnabled;
}
