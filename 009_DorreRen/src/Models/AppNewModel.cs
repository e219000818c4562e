/*
 * Holds bindable state for an app-creation form: path prompts, database choice, app name, icon and
 * DeptNames. Each private field marked ObservableProperty makes the CommunityToolkit source
 * generator emit a public property that raises change notifications, which is why the class is
 * partial.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class AppNewModel : BaseModel
    {
        #region attribute
        [ObservableProperty]
        private bool _PathPromptVisible = false;
        [ObservableProperty]
        private string _PathLbl = "";
        [ObservableProperty]
        private bool _PathVisible = false;
        [ObservableProperty]
        private bool _PathBrowserEnable = false;
        [ObservableProperty]
        private bool _PathTxtEnable = false;
        [ObservableProperty]
        private string _DBPath = "";
        [ObservableProperty]
        private string _DBName = "";
        [ObservableProperty]
        private string _AppName = "";
        [ObservableProperty]
        private Bitmap? _AppIcon = null;
        [ObservableProperty]
        private string _DeptNames = "";
        [ObservableProperty]
        private bool _Seldb = false;
        [ObservableProperty]
        private bool _Newdb = false;
        [ObservableProperty]
        private bool _SeldbEnable = false;
        [ObservableProperty]
        private bool _NewdbEnable = false;
        /// <summary>
        /// ObservableCollection notifies on item add or remove; the generated DBList property
        /// notifies only when the whole collection is replaced.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _DBList = new ObservableCollection<ComboBoxKeyValue>();
        /// <summary>
        /// Null means no database entry is chosen.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue? _DBListSelected = null;
        #endregion
    }
}
