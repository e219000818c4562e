/*
 * View model for setting the system administrator password. Init chooses whether an old password
 * is asked for and which prompt to show. Ok checks that the two new entries match and are not
 * empty, sets the password through ESSysSettingRepo, records it with Global.LogSysPwd and closes
 * the dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeltaTra;
using DorreRen.Public;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    public partial class ChgPwdViewModel : ViewModelBase
    {
        public bool PwdIsNull { get; set; }
        [ObservableProperty]
        private string _OldPwd = "";
        [ObservableProperty]
        private string _NewPwd = "";
        [ObservableProperty]
        private string _Pwd = "";
        [ObservableProperty]
        private bool _OldPwdEnabled = true;
        [ObservableProperty]
        private string _Prompt = "";

        public ChgPwdViewModel()
        {
        }

        public void Init(bool pwdIsNull)
        {
            PwdIsNull = pwdIsNull;
            // When no password exists yet, the old-password box is disabled, so OldPwd stays ""
            // and that empty string is what SetPwd receives.
            if (PwdIsNull)
            {
                OldPwdEnabled = false;
                Prompt = ResourceControl.LoadResString("38008", "首次使用，请设置密码");
            }
            else
            {
                Prompt = ResourceControl.LoadResString("38005", "系统管理员SysAdmin不允许空密码，请设置您的密码");
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            if (!Valid()) return;

            ESSysSettingRepo m_oSettingRepo = new ESSysSettingRepo();
            m_oSettingRepo.Connect(Global.g_connState, "", "");
            // If the repository rejects the change, its error is shown and the dialog stays open;
            // nothing is recorded.
            if (!m_oSettingRepo.SetPwd(OldPwd.Trim(), NewPwd.Trim()))
            {
                ShowErrorMessage(m_oSettingRepo.ErrDescription);
                return;
            }

            // Valid rejects an empty new password, so after a successful Ok this is false.
            PwdIsNull = string.IsNullOrEmpty(NewPwd.Trim());
            //set ini file
            Global.LogSysPwd(NewPwd.Trim());
            SendWinMessageOk();
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        private bool Valid()
        {
            // Both entries are trimmed before they are compared, so "abc " and "abc" count as the
            // same.
            string sNewPass = NewPwd.Trim();
            string sReptPass = Pwd.Trim();
            if (string.IsNullOrEmpty(sNewPass) || string.IsNullOrEmpty(sReptPass))
            {
                ShowErrorMessage(ResourceControl.LoadResString(38005, "系统管理员 SysAdmin 不允许使用空密码，请设置您的密码。"));
                return false;
            }

            if (sNewPass != sReptPass)
            {
                ShowErrorMessage(ResourceControl.LoadResString(38004, "新密码的两次输入必须相同。"));
                return false;
            }

            return true;
        }
    }
}
