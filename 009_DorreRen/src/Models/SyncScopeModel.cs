/*
 * Bindable scope state with an all-checked flag and a sub-server list with its selection, each
 * exposed through a generated property that notifies on change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class SyncScopeModel:BaseModel
    {

        [ObservableProperty]
        private bool _AllChecked;

        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _SubServerList = new();

        [ObservableProperty]
        private ComboBoxKeyValue _SubServerListSelected;
        
    }
}
