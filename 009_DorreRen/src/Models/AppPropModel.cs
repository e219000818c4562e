/*
 * Holds bindable properties of an existing app, each generated by CommunityToolkit as a
 * change-notifying public property from its ObservableProperty field.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class AppPropModel : BaseModel
    {
        #region attribute
        [ObservableProperty]
        private string _DBPath = "";
        [ObservableProperty]
        private string _DBName = "";
        [ObservableProperty]
        private string _AppName = "";
        [ObservableProperty]
        private Bitmap _AppIcon = null;
        [ObservableProperty]
        private string _DeptNames = "";
        [ObservableProperty]
        private bool _DoublePwd =false;
        /// <summary>
        /// CreTime is held as text, not as a date type.
        /// </summary>
        [ObservableProperty]
        private string _CreTime = "";

        #endregion
    }
}
