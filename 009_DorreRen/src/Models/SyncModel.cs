/*
 * Holds the bindable state for a sync settings screen: text values for addresses, ports,
 * credentials and a path, visibility and enabled flags for tab pages and listen-port controls, and
 * two lists with their selected entries. Each private field marked [ObservableProperty] gets a
 * generated public property, so _ListenPort becomes ListenPort, and setting it raises change
 * notification for bound views. The class is partial so the generator can add those members.
 * Nothing here links the flags to one another, so callers must set them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class SyncModel : BaseModel
    {
        [ObservableProperty]
        private bool _SyncChecked;

        [ObservableProperty]
        private string _DBName = "";


        [ObservableProperty]
        private string _ListenPort = "";

        /// <summary>
        /// Both listen-port flags start true, so both controls show until a caller hides one.
        /// </summary>
        [ObservableProperty]
        private bool _TxtListenPortVisible = true;

        [ObservableProperty]
        private bool _LblListenPortVisible = true;

        [ObservableProperty]
        private string _Sche = "";

        /// <summary>
        /// Defaults to 0, which selects the first tab.
        /// </summary>
        [ObservableProperty]
        private int _TabSelectedIndex;

        [ObservableProperty]
        private bool _TpgRegistVisible = true;

        [ObservableProperty]
        private bool _TpgServerVisible = true;

        [ObservableProperty]
        private bool _TpgServerEnabled = true;

        [ObservableProperty]
        private bool _TpgScopeVisible = true;

        [ObservableProperty]
        private bool _TpgSubscriberVisible = true;

        [ObservableProperty]
        private string _MainIp = "";

        [ObservableProperty]
        private string _MainPort = "";

        [ObservableProperty]
        private string _SubscriberName = "";

        [ObservableProperty]
        private string _SubscriberNo = "";

        [ObservableProperty]
        private string _Ip = "";

        [ObservableProperty]
        private string _Port = "";

        [ObservableProperty]
        private string _Login = "";

        [ObservableProperty]
        private string _Pwd = "";

        [ObservableProperty]
        private string _Path = "";


        [ObservableProperty]
        private bool _DelEnabled;

        /// <summary>
        /// Starts as an empty collection rather than null, so items can be added at once.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _RoleList = new();

        /// <summary>
        /// Stays null until a RoleList entry is assigned.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _RoleListSelected;
        
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _ServerList=new();

        [ObservableProperty]
        private ComboBoxKeyValue _ServerListSelected;
        
    }
}
