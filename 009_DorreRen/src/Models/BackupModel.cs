/*
 * Holds the bindable state of a backup form. The CommunityToolkit generator turns each field into
 * a public property that raises change notifications, named without the leading underscore, next
 * to the inherited WinTitle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DorreRen.Models
{
    public partial class BackUpModel : BaseModel
    {
        /// <summary>
        /// The path controls start enabled, while the checked, visible and file-path flags below
        /// start false.
        /// </summary>
        [ObservableProperty]
        private bool _BtnDBPathEnabled = true;
        [ObservableProperty]
        private bool _TxtDBPathEnabled = true;
        [ObservableProperty]
        private bool _BackUpFileEnabled = true;

        [ObservableProperty]
        private bool _BackupDBChecked;
        [ObservableProperty]
        private bool _DbOnServerVisible;
        [ObservableProperty]
        private bool _BtnFilePathEnabled;
        [ObservableProperty]
        private bool _TxtFilePathEnabled;
        [ObservableProperty]
        private bool _BackUpFileChecked;

        [ObservableProperty]
        private string _DBPath = "";
        [ObservableProperty]
        private string _FilePath = "";
    }
}
