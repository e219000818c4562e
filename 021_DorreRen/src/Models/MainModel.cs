/*
 * Observable settings model built on BaseModel: each attributed field becomes a generated property
 * that notifies bindings when changed, covering ports, fixed-server address, server list text,
 * three flags and the selected tab.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class MainModel : BaseModel
    {
        public MainModel() { 
        }
        [ObservableProperty]
        string _CmdPort = "";
        [ObservableProperty]
        string _DataPort = "";
        [ObservableProperty]
        bool _EsServerFixed = true;
        [ObservableProperty]
        string _FixedEsServerIP = "";
        [ObservableProperty]
        string _FixedEsServerPort = "";
        [ObservableProperty]
        string _SafeEsServerList = "";
        [ObservableProperty]
        bool _UseIpTrans = false;
        [ObservableProperty]
        bool _UseAuthentication = true;
        [ObservableProperty]
        int _TabSelectedIndex = 0;
    }
}
