/*
 * Holds the bindable state of a user edit form: text fields, check-box flags, visibility flags for
 * labels, check boxes and a tab, and a list of state choices with its selection. Each field marked
 * ObservableProperty gets a generated public property, named without the leading underscore, that
 * raises change notifications. The view therefore refreshes when code sets the model, and two-way
 * bindings write user input back into it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
  public partial class UserModel : BaseModel
  {
    /// <summary>
    /// Every visibility flag defaults to true, so each bound element shows until code hides it.
    /// </summary>
    [ObservableProperty]
    private bool _TabItem2Visible = true;


    [ObservableProperty]
    private bool _LblFirstNameVisible = true;

    /// <summary>
    /// Text fields start as string.Empty rather than null, so bound text boxes open blank.
    /// </summary>
    [ObservableProperty]
    private string _FirstName = string.Empty;

    [ObservableProperty]
    private string _LastName = string.Empty;

    [ObservableProperty]
    private string _UserName = string.Empty;

    [ObservableProperty]
    private string _DispName = string.Empty;

    [ObservableProperty]
    private string _DeptName = string.Empty;

    [ObservableProperty]
    private string _UserLogin = string.Empty;

    [ObservableProperty]
    private string _UserPwd = string.Empty;

    [ObservableProperty]
    private string _Mp = string.Empty;

    [ObservableProperty]
    private string _Email = string.Empty;


    [ObservableProperty]
    private string _WxAccount = string.Empty;

    [ObservableProperty]
    private bool _LblWxAccountVisible = true;



    [ObservableProperty]
    private string _UType = string.Empty;



    /// <summary>
    /// Every check-box flag defaults to false, so each option starts unchecked.
    /// </summary>
    [ObservableProperty]
    private bool _IpChecked = false;

    [ObservableProperty]
    private string _Ip = string.Empty;

    [ObservableProperty]
    private bool _MacChecked = false;

    [ObservableProperty]
    private string _Mac = string.Empty;


    [ObservableProperty]
    private bool _NotSynLoginChecked = false;

    [ObservableProperty]
    private bool _OffConnectChecked = false;

    [ObservableProperty]
    private bool _PwdNoChangeChecked = false;

    [ObservableProperty]
    private bool _NoAgentChecked = false;


    [ObservableProperty]
    private bool _VerifyChecked = false;

    [ObservableProperty]
    private bool _ChkVerifyVisible = true;

    [ObservableProperty]
    private bool _LblVerifyVisible = true;

    [ObservableProperty]
    private bool _EmailVerifyChecked = false;

    [ObservableProperty]
    private bool _ChkEmailVerifyVisible = true;

    [ObservableProperty]
    private bool _LblEmailVerifyVisible = true;


    [ObservableProperty]
    private string _WxUserId = string.Empty;

    [ObservableProperty]
    private string _DingUserId = string.Empty;

    [ObservableProperty]
    private string _FsUserId = string.Empty;

    /// <summary>
    /// The list starts empty and the selection starts null, so bindings must cope with no selected
    /// item until one is assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _StateList = new();

    [ObservableProperty]
    private ComboBoxKeyValue _StateListSelected;
  }
}
