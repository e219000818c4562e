/*
 * Holds bindable enable flags for the up, down and save actions, and all three start true.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class DeptOrderModel : BaseModel
    {
        [ObservableProperty]
        private bool _UpEnabled = true;

        [ObservableProperty]
        private bool _DownEnabled = true;

        [ObservableProperty]
        private bool _SaveEnabled = true;
    }
}
