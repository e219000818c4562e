/*
 * Holds the bindable state of a department form as generated notifying properties. The text fields
 * start as empty strings and the branch flag starts unchecked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Reflection.Metadata.Ecma335;

namespace DorreRen.Models
{
    public partial class DeptModel : BaseModel
    {
        [ObservableProperty]
        private string _No = "";
        [ObservableProperty]
        private string _Name = "";
        [ObservableProperty]
        private string _SuperName = "";

        [ObservableProperty]
        private bool _BranchChecked = false;
    }
}
