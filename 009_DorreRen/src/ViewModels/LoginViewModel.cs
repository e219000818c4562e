/*
 * View model for the login dialog. Login checks the entered password through the settings
 * repository. On success it sets the app number and working directory in the global connection
 * state and writes a login log entry, and Ok then closes the dialog with OK. Any failure shows a
 * message and leaves the dialog open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging.Messages;
using VeltaTra;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class LoginViewModel : ViewModelBase
    {
        #region 页面绑定属性
        [ObservableProperty]
        private string _userName = "";
        [ObservableProperty]
        private string _pwd = "";
        #endregion
        public LoginViewModel()
        {
            // Only the preset user name is shown; Login itself checks only the password.
            UserName = "sysadmin";
        }

        [RelayCommand]
        internal void Ok()
        {
            if (Login())
            {
                SendWinMessageOk();
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        [RelayCommand]
        private void ForgetPwd()
        {
            SendWinMessageOpenFrom(typeof(frm_ResetPwd));
        }

        private bool Login()
        {
            try
            {
                // 密码先获取权限列表信息
                ESSysSettingRepo oRepo = new ESSysSettingRepo();
                oRepo.Connect(Global.g_connState, "", "");
                // The trimmed password is checked; on failure the repository's error description
                // is shown.
                if (!oRepo.CheckPwd(this.Pwd.Trim(), false))
                {
                    ShowErrorMessage(oRepo.ErrDescription);
                    return false;
                }

                // Global login info is set only after the password check passes.
                Global.g_connState.loginInfo.appNo = (int)CESEnum_ESAPPNo.sys2;
                // The working directory is the "images" folder under the application's base
                // directory.
                Global.g_connState.loginInfo.workDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");

                // 增加登录日志
                ESSysLogRepo oLogRepo = new ESSysLogRepo();
                oLogRepo.Connect(Global.g_connState, "", "");
                // The description and detail text come from resources 50135 and 81877 with their
                // fallbacks; the detail also records the ESSystem source and the local IPs.
                String sDesc = "SysAdmin " + ResourceControl.LoadResString(50135, "登录");
                String sDetail = ResourceControl.LoadResString(50135, "登录") + ResourceControl.LoadResString(81877, "来源")
                    + ":[ESSystem], " + ResourceControl.LoadResString(50135, "登录") + "Ip:[" + ComputerHelper.GetIps() + "]";
                oLogRepo.Add(new ESLogItem(sDesc, sDetail, CESEnum_AppNo.sys,
                (CESEnum_LogType)ESSysLogRepo.releaseLog, ""));
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from writing the log, returns false, so the dialog
                // stays open even after the password check has passed.
                ShowErrorMessage(e.Message);
                return false;
            }
        }
    }
}
