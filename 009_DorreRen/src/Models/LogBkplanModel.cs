/*
 * Holds the bindable state of a log backup plan form. It stores the name, app names, path and
 * schedule text, checkboxes for which kinds of log to include, and a deletion rule made of a count
 * and a unit picked from a list. The toolkit turns each field into a public property that raises
 * change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class LogBkplanModel : BaseModel
{
    [ObservableProperty] private string _BKName = "";
    [ObservableProperty] private string _AppNames = "";
    [ObservableProperty] private string _BKPath = "";
    /// <summary>
    /// Kept as text so it binds straight to a text box, and starts at 4.
    /// </summary>
    [ObservableProperty] private string _DelNum = "4";
    [ObservableProperty] private bool _DelChecked;
    [ObservableProperty] private string _Sche = "";
    [ObservableProperty] private bool _ClearLogChecked;
    [ObservableProperty] private bool _OptLogChecked;
    [ObservableProperty] private bool _LoginLogChecked;
    [ObservableProperty] private bool _ImLogChecked;
    [ObservableProperty] private bool _MailLogChecked;
    [ObservableProperty] private bool _SmsLogChecked;
    [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _DelUnitList = new();
    /// <summary>
    /// Starts null until a unit is chosen or assigned.
    /// </summary>
    [ObservableProperty] private ComboBoxKeyValue _DelUnitListSelected;
}
