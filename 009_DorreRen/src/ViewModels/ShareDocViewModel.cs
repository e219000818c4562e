/*
 * Edits the shared-document server settings. The constructor copies the global setting into
 * ShareDocModel and shows default ports in place of zero. Ok validates the form, writes the values
 * back into the global object, saves it through ESSysSettingRepo, and then stops or starts the
 * ES_ShareDoc_Server service to match the enabled flag. Turning sharing off also clears the SSL
 * choice, and two file pickers fill in the certificate and key paths.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class ShareDocViewModel : ViewModelBase
    {
        /// <summary>
        /// Bound to the view; the CommunityToolkit generator exposes it as the ShareDocModel
        /// property used throughout.
        /// </summary>
        [ObservableProperty]
        private ShareDocModel _ShareDocModel = new ShareDocModel();

        public ShareDocViewModel()
        {
            this.Init();
        }

        private void Init()
        {
            // The shared-document setting is loaded once and kept in Global, as the AI setting is.
            Global.g_oShareDocSetting ??= Global.m_oESSysSettingRepo.GetShareDocSetting();
            this.ShareDocModel.ShareDocChecked = Global.g_oShareDocSetting.UseShareDoc;
            this.ShareDocModel.ConnIpPort = Global.g_oShareDocSetting.ShareDocSvrIpPort;
            this.ShareDocModel.ListenPort = Global.g_oShareDocSetting.ShareDocSvrListenPort.ToString();
            // A stored port of 0 is shown as 5225 here, and the SSL port of 0 below is shown as
            // 5226.
            if(Global.g_oShareDocSetting.ShareDocSvrListenPort == 0)
            {
                this.ShareDocModel.ListenPort = "5225";
            }
            this.ShareDocModel.UseSSL = Global.g_oShareDocSetting.ShareDocUseSSL;
            this.ShareDocModel.SSLIpPort = Global.g_oShareDocSetting.ShareDocSvrSSLIpPort;
            this.ShareDocModel.SSLPort = Global.g_oShareDocSetting.ShareDocSvrSSLPort.ToString();
            if(Global.g_oShareDocSetting.ShareDocSvrSSLPort == 0)
            {
                this.ShareDocModel.SSLPort = "5226";
            }
            this.ShareDocModel.SSLCertFile = Global.g_oShareDocSetting.ShareDocSvrSSLCertFile;
            this.ShareDocModel.SSLKeyFile = Global.g_oShareDocSetting.ShareDocSvrSSLKeyFile;
        }

        public void ShareDocCheckedChanged(bool isChecked)
        {
            // SSL applies only while sharing is on, so unchecking sharing also clears UseSSL.
            // Checking sharing again leaves SSL off.
            if(!isChecked)
            {
                this.ShareDocModel.UseSSL = false;
            }
        }

        [RelayCommand]
        internal async void Ok()
        {
            try
            {
                // Valid shows its own message, so a failed check just returns with the dialog
                // open.
                if (!this.Valid())
                {
                    return;
                }
                // The form values are written into the shared global object, and that same object
                // is then saved.
                Global.g_oShareDocSetting.UseShareDoc = this.ShareDocModel.ShareDocChecked;
                Global.g_oShareDocSetting.ShareDocSvrIpPort = this.ShareDocModel.ConnIpPort.Trim();
                // int.TryParse writes straight into the setting's field, and text that is not a
                // number stores 0. For example, "abc" saves 0, and the next dialog shows 5225.
                int.TryParse(this.ShareDocModel.ListenPort.Trim(), out Global.g_oShareDocSetting.ShareDocSvrListenPort);
                Global.g_oShareDocSetting.ShareDocUseSSL = this.ShareDocModel.UseSSL;
                Global.g_oShareDocSetting.ShareDocSvrSSLIpPort = this.ShareDocModel.SSLIpPort.Trim();
                int.TryParse(this.ShareDocModel.SSLPort.Trim(), out Global.g_oShareDocSetting.ShareDocSvrSSLPort);
                Global.g_oShareDocSetting.ShareDocSvrSSLCertFile = this.ShareDocModel.SSLCertFile.Trim();
                Global.g_oShareDocSetting.ShareDocSvrSSLKeyFile = this.ShareDocModel.SSLKeyFile.Trim();

                ESSysSettingRepo repo = new ESSysSettingRepo();
                repo.Connect(Global.g_connState);
                // If the save fails, the repository's message is shown and the service is left as
                // it was.
                if(!repo.SetShareDoc(Global.g_oShareDocSetting))
                {
                    this.ShowErrorMessage(repo.ErrDescription, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                    return;
                }

                // The service is stopped or started to match the saved flag while a waiting
                // message shows. An error there is reported, but the dialog still closes with OK.
                if(!this.ShareDocModel.ShareDocChecked)
                {
                    await this.ExecuteWaitingMethod(async () =>
                    {
                        try
                        {
                            Service.Stop("ES_ShareDoc_Server");
                        }
                        catch(Exception e)
                        {
                            this.ShowErrorMessage(e.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        }
                    }
                        , ResourceControl.LoadResString(52797, "正在停止服务，请稍候......"));
                }
                else
                {
                    await this.ExecuteWaitingMethod(async () =>
                    {
                        try
                        {
                            Service.Start("ES_ShareDoc_Server", true);
                        }
                        catch(Exception e)
                        {
                            this.ShowErrorMessage(e.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        }
                    }
                        , ResourceControl.LoadResString(52798, "正在启动服务，请稍候......"));
                }

                this.SendWinMessageOk();
            }
            catch (Exception e)
            {
                this.ShowErrorMessage(e.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }

        /// <summary>
        /// Runs its checks only when sharing is enabled, and the SSL checks only when SSL is on.
        /// The first failure shows a localized message and returns false. Ports are checked only
        /// for emptiness, while the certificate and key must name existing files.
        /// </summary>
        private bool Valid()
        {
            if(this.ShareDocModel.ShareDocChecked)
            {
                if (string.IsNullOrEmpty(this.ShareDocModel.ListenPort))
                {
                    this.ShowErrorMessage(ResourceControl.LoadResString("R29115", "请输入服务监听端口"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                    return false;
                }

                if (this.ShareDocModel.UseSSL)
                {
                    if (string.IsNullOrEmpty(this.ShareDocModel.SSLPort))
                    {
                        this.ShowErrorMessage(ResourceControl.LoadResString("R29127", "请输入SSL监听端口"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        return false;
                    }

                    if (string.IsNullOrEmpty(this.ShareDocModel.SSLCertFile))
                    {
                        this.ShowErrorMessage(ResourceControl.LoadResString("R29128", "请输入cert 文件路径"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        return false;
                    }
                    if (!System.IO.File.Exists(this.ShareDocModel.SSLCertFile))
                    {
                        this.ShowErrorMessage(ResourceControl.LoadResString("R29129", "cert 文件不存在，请重新输入"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        return false;
                    }

                    if (string.IsNullOrEmpty(this.ShareDocModel.SSLKeyFile))
                    {
                        this.ShowErrorMessage(ResourceControl.LoadResString("R29130", "请输入key 文件路径"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        return false;
                    }
                    if (!System.IO.File.Exists(this.ShareDocModel.SSLKeyFile))
                    {
                        this.ShowErrorMessage(ResourceControl.LoadResString("R291315", "key 文件不存在，请重新输入"), "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                        return false;
                    }
                }
            }

            return true;
        }

        [RelayCommand]
        private async void SelSSLCertFile()
        {
            // The filter lists certificate extensions and then all files. An empty result means
            // the picker was cancelled, and the current path is kept.
            string sFilPath = await PubHelper.OpenOneFile(TopLevel.GetTopLevel(Global.MainWnd), "*.cer|*.crt|*.*");
            if (string.IsNullOrEmpty(sFilPath))
                return;
            this.ShareDocModel.SSLCertFile = sFilPath;
        }

        [RelayCommand]
        private async void SelSSLKeyFile()
        {
            // Works like the certificate picker, with key files listed first.
            string sFilPath = await PubHelper.OpenOneFile(TopLevel.GetTopLevel(Global.MainWnd), "*.key|*.*");
            if (string.IsNullOrEmpty(sFilPath))
                return;
            this.ShareDocModel.SSLKeyFile = sFilPath;
        }

        [RelayCommand]
        private void Cancel()
        {
            this.SendWinMessageCancel();
        }

    }
}
