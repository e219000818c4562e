/*
 * Holds bindable state for a database and server connection setup: text fields, visibility flags
 * and the lists that feed selection controls. Each [ObservableProperty] field makes
 * CommunityToolkit generate a public property that raises change notifications, which is why the
 * class is partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;

namespace DorreRen.Models
{
  public partial class IniModel : BaseModel
  {

    /// <summary>
    /// The generated property drops the leading underscore, so _DBProduct is exposed as DBProduct.
    /// </summary>
    [ObservableProperty]
    private string _DBProduct = "";

    [ObservableProperty]
    private string _Driver = "";

    [ObservableProperty]
    private string _DBServer = "";

    [ObservableProperty]
    private string _Uid = "";

    [ObservableProperty]
    private string _Pwd = "";

    [ObservableProperty]
    private string _DBPort = "";

    [ObservableProperty]
    private string _DB = "";

    [ObservableProperty]
    private string _Server = "";

    [ObservableProperty]
    private string _Port = "";

    [ObservableProperty]
    private string _ManageTool = "";

    [ObservableProperty]
    private string _Message = "";

    /// <summary>
    /// Flags like this start false, so their views start hidden.
    /// </summary>
    [ObservableProperty]
    private bool _WaitingVisible3;

    [ObservableProperty]
    private string _EntryDb = "";

    [ObservableProperty]
    private bool _EntryDbVisible;

    /// <summary>
    /// Source lists start empty rather than null, so bindings can enumerate them at once.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ComboBoxKeyValue> _DBProductSource = new ObservableCollection<ComboBoxKeyValue>();

    [ObservableProperty]
    private ObservableCollection<string> _DriverSource = new ObservableCollection<string>();

    /// <summary>
    /// No initializer, so this stays null until a selection is assigned.
    /// </summary>
    [ObservableProperty]
    private ComboBoxKeyValue _DBProductSelected;

    [ObservableProperty]
    private string _DriverSelected = "";

    [ObservableProperty]
    private bool _DBManageToolVisible;

    [ObservableProperty]
    private string _ManageToolDesc = "";

    /// <summary>
    /// This is a plain field, not a generated property, so assigning or changing it raises no
    /// notification.
    /// </summary>
    public List<string> ODBCDrivers = new List<string>();

    /// <summary>
    /// The constructor adds nothing, so every default comes from the field initializers above.
    /// </summary>
    public IniModel() 
    { 
    }


  }
}
