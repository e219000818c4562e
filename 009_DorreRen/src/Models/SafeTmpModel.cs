/*
 * Bindable state for a new password and deletion choices; each underscored field becomes a
 * generated notifying property such as NewPwd.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreRen.Models
{
    public partial class SafeTmpModel : BaseModel
    {
        [ObservableProperty]
        private string _NewPwd = "";

        /// <summary>
        /// Second entry of the new password; nothing here compares it with NewPwd.
        /// </summary>
        [ObservableProperty]
        private string _NewPwd2 = "";

        [ObservableProperty]
        private bool _DelTmp;

        [ObservableProperty]
        private bool _DelTmpData;

        [ObservableProperty]
        private bool _DelApp;

        [ObservableProperty]
        private bool _UserPwdChecked;

        [ObservableProperty]
        private string _DelPwd = "";

        [ObservableProperty]
        private bool _AllowUnprotect;

    }
}
