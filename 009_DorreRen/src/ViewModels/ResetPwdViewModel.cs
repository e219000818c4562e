/*
 * Resets a password after the user gives the database password and enters the new one twice. Ok
 * runs Valid, connects an ESSysSettingRepo with the global connection state, and calls ForgotPwd
 * with the trimmed database and new passwords. On failure it shows the repository's error text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorreRen.ViewModels
{
    public partial class ResetPwdViewModel : ViewModelBase
    {
        //-V?-
        [ObservableProperty]
        private string _DbPwd = "";

        [ObservableProperty]
        private string _NewPwd = "";

        [ObservableProperty]
        private string _Pwd = "";

        //-V?+

        [RelayCommand]
        internal void Ok() {
            if (!Valid())
                return;

            ESSysSettingRepo repo = new ESSysSettingRepo();
            repo.Connect(Global.g_connState, "", "");
            // Pwd serves only as the confirmation checked in Valid and is not sent.
            if (!repo.ForgotPwd(DbPwd.Trim(), NewPwd.Trim()))
            {
                this.ShowErrorMessage(repo.ErrDescription, "");
                return;
            }

            this.SendWinMessageOk(ResourceControl.LoadResString("R85500", "重置完成"));
        }

        [RelayCommand]
        private void Cancel()
        {
            //取消
            this.SendWinMessageCancel();
        }

        private bool Valid()
        {
            // Checks stop at the first failure. All values are trimmed, so input of only spaces
            // counts as empty and surrounding spaces are ignored in the comparison.
            if (string.IsNullOrEmpty(DbPwd.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString("R85501", "请输入数据库密码。"), "");
                return false;
            }

            if (string.IsNullOrEmpty(NewPwd.Trim()) || string.IsNullOrEmpty(Pwd.Trim()))
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38005, "系统管理员 SysAdmin 不允许使用空密码，请设置您的密码。"), "");
                return false;
            }

            if (NewPwd.Trim() != Pwd.Trim())
            {
                this.ShowErrorMessage(ResourceControl.LoadResString(38004, "新密码的两次输入必须相同。"), "");
                return false;
            }
            return true;
        }
    }
}
