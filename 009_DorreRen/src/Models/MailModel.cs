/*
 * Holds bindable SMTP mail settings: server, port, sender address, nickname, credentials, SSL, a
 * maximum count, and three checkboxes for the anonymous, basic and Windows modes. The toolkit
 * generates a public property with change notification for each field.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models;

public partial class MailModel : BaseModel
{
    [ObservableProperty] private string _SmtpServer = "";
    /// <summary>
    /// Port and maximum count are kept as text, so any numeric check must happen where they are
    /// read.
    /// </summary>
    [ObservableProperty] private string _SmtpPort = "";
    [ObservableProperty] private bool _AnonymityChecked;
    [ObservableProperty] private bool _BasicChecked;
    [ObservableProperty] private bool _WindowsChecked;
    [ObservableProperty] private string _EMAddress = "";
    [ObservableProperty] private string _NickName = "";
    [ObservableProperty] private string _EMSender = "";
    [ObservableProperty] private string _EMPassword = "";
    [ObservableProperty] private bool _SSLChecked;
    [ObservableProperty] private string _SmtpMaxNum = "";
    [ObservableProperty] private bool _UseSmtpChecked;
    [ObservableProperty] private bool _PwdAttentionVisible;
    [ObservableProperty] private ObservableCollection<ComboBoxKeyValue> _ServerList = new();
    /// <summary>
    /// Starts null until a server entry is chosen or assigned.
    /// </summary>
    [ObservableProperty] private ComboBoxKeyValue _ServerListSelected;
}
