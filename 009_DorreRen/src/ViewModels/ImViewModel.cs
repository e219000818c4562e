/*
 * Backs the IM settings dialog. Init copies the shared Global IM setting and INI values into
 * ImModel. The four target check handlers keep the remaining-message option enabled only while
 * Client is the sole target. Ok validates the input, saves the IM setting through ESSysSettingRepo
 * and encodes the targets into the INI. It then stops or restarts the ES_Im_Server service before
 * signalling the window. Ok reads Global.g_oImSetting, which the constructor fills by calling
 * Init.
 */
using static Aldetra.EasyShare.PublicFunctions.Pubfunc;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels;

public partial class ImViewModel : ViewModelBase
{

    /// <summary>
    /// Holds the bindable dialog state that Init fills and Ok reads back.
    /// </summary>
    [ObservableProperty] private ImModel _ImModel = new ImModel();

    public ImViewModel()
    {
        Init();
    }

    private void Init()
    {
        // The IM setting is loaded once and kept in Global, as the AI setting is.
        Global.g_oImSetting ??= Global.GetImSetting();
        ImModel.ImChecked = Global.g_oImSetting.UseIm;
        ImModel.ImConnIpPort = Global.g_oImSetting.ImConnIpPort;
        ImModel.ImListenPort = Global.g_oImSetting.ImListenPort.ToString();
        // A zero or empty port is replaced by 5222 in the model only; the stored setting changes
        // only when Ok saves.
        if (string.IsNullOrEmpty(Global.g_oImSetting.ImListenPort.ToString()) ||
            Global.g_oImSetting.ImListenPort == 0)
        {
            ImModel.ImListenPort = "5222";
        }

        // When feature is zero or below, ETalk is off and locked, and the file send and screenshot
        // checks keep their ImModel defaults.
        if (Global.g_connState.loginInfo.feature <= 0)
        {
            ImModel.ETalkChecked = false;
            ImModel.ETalkEnabled = false;
        }
        else
        {
            ImModel.ETalkChecked = Global.g_oImSetting.EnableETalk;
            ImModel.ETalkEnabled = true;
            ImModel.ImFileSendChecked = Global.g_oImSetting.ImFileSend;
            ImModel.ImScreenShotChecked = Global.g_oImSetting.ImScreenShot;
        }

        // Each target check comes from the stored imTargetEnable value through
        // CheckImTargetEnable.
        ImModel.ClientChecked =
            CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.cesitq_Client);
        ImModel.WxChecked = CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.cesitq_Wx);
        ImModel.DingChecked = CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.cesitq_Ding);
        ImModel.FsChecked = CheckImTargetEnable(Global.g_oIni.imTargetEnable, CESEnum_ImQTargetEnable.cesitq_Fs);
        // When feature is zero or below, the Wx, Ding and Fs targets are hidden and forced off
        // whatever was stored, so only Client can stay checked.
        if (Global.g_connState.loginInfo.feature <= 0)
        {
            ImModel.WxChecked = false;
            ImModel.DingChecked = false;
            ImModel.FsChecked = false;
            ImModel.WxVisible = false;
            ImModel.DingVisible = false;
            ImModel.FsVisible = false;
        }

        // Only the value 1 counts as checked. Init sets the check but not its enabled flag, which
        // only ChangeRemainingIMAction computes.
        ImModel.RemainingMsgActionChecked = (Global.g_oIni.imRemainingAction == 1);
    }

    #region Command

    /// <summary>
    /// ok
    /// </summary>
    [RelayCommand]
    internal async void Ok()
    {
        // Any exception raised while saving is shown here, and SendWinMessageOk is then skipped,
        // so the window stays open.
        try
        {
            if (!Valid())
            {
                return;
            }

            Global.g_oImSetting.UseIm = ImModel.ImChecked;
            Global.g_oImSetting.ImConnIpPort = ImModel.ImConnIpPort.Trim();
            // int.Parse throws on text that is not a number, and the outer catch then shows the
            // message.
            Global.g_oImSetting.ImListenPort = int.Parse(ImModel.ImListenPort.Trim());
            // Each option is saved as on only when everything it depends on is on. For example,
            // ImChecked false saves EnableETalk, ImFileSend and ImScreenShot all as false.
            Global.g_oImSetting.EnableETalk = (ImModel.ImChecked && ImModel.ETalkChecked);
            Global.g_oImSetting.ImFileSend = (Global.g_oImSetting.EnableETalk && ImModel.ImFileSendChecked);
            Global.g_oImSetting.ImScreenShot = (Global.g_oImSetting.EnableETalk && ImModel.ImScreenShotChecked);

            var cESSysSettingRepo = new ESSysSettingRepo();
            cESSysSettingRepo.Connect(Global.g_connState, "", "");
            // If the repository save fails, its ErrDescription is shown and the INI and service
            // are left untouched.
            if (!cESSysSettingRepo.SetIm(Global.g_oImSetting))
            {
                ShowErrorMessage(cESSysSettingRepo.ErrDescription);
                return;
            }

            int imTargetEnable;

            // All four targets give 0, none gives -1, and any other mix gives the sum of the
            // chosen flags. For example, Client plus Wx gives cesitq_Client + cesitq_Wx.
            if (ImModel.ClientChecked && ImModel.WxChecked && ImModel.DingChecked && ImModel.FsChecked)
            {
                imTargetEnable = 0;
            }
            else if (!ImModel.ClientChecked && !ImModel.WxChecked && !ImModel.DingChecked && !ImModel.FsChecked)
            {
                imTargetEnable = -1;
            }
            else
            {
                imTargetEnable = 0;
                if (ImModel.ClientChecked)
                {
                    imTargetEnable += (int)CESEnum_ImQTargetEnable.cesitq_Client;
                }

                if (ImModel.WxChecked)
                {
                    imTargetEnable += (int)CESEnum_ImQTargetEnable.cesitq_Wx;
                }

                if (ImModel.DingChecked)
                {
                    imTargetEnable += (int)CESEnum_ImQTargetEnable.cesitq_Ding;
                }

                if (ImModel.FsChecked)
                {
                    imTargetEnable += (int)CESEnum_ImQTargetEnable.cesitq_Fs;
                }
            }

            // The target key is written to the INI only when the value changed.
            if (Global.g_oIni.imTargetEnable != imTargetEnable)
            {
                Global.g_oIni.imTargetEnable = imTargetEnable;
                Global.g_oIni.IniWrite("IM", "IMTARGETENABLE", imTargetEnable.ToString());
            }


            // The remaining action is saved as 1 only if it is checked and enabled, meaning Client
            // is the only target. It is written to the INI on every Ok.
            if (ImModel.RemainingMsgActionChecked && ImModel.RemainingMsgActionEnabled)
            {
                Global.g_oIni.imRemainingAction = 1;
                Global.g_oIni.IniWrite("IM", "REMAININGACTION", "1");
            }
            else
            {
                Global.g_oIni.imRemainingAction = 0;
                Global.g_oIni.IniWrite("IM", "REMAININGACTION", "0");
            }

            // Service errors are caught and shown inside the lambda and are not rethrown, so
            // SendWinMessageOk still runs afterwards.
            if (!ImModel.ImChecked)
            {
                await ExecuteWaitingMethod(async () =>
                {
                    try
                    {
                        Service.Stop("ES_Im_Server");
                    }
                    catch (Exception e)
                    {
                        ShowErrorMessage(e.Message);
                    }
                }, ResourceControl.LoadResString(52797, "正在停止服务，请稍候......"));
            }
            else
            {
                await ExecuteWaitingMethod(async () =>
                {
                    try
                    {
                        Service.Restart("ES_Im_Server");
                    }
                    catch (Exception e)
                    {
                        ShowErrorMessage(e.Message);
                    }
                }, ResourceControl.LoadResString(52798, "正在启动服务，请稍候......"));
            }

            SendWinMessageOk(string.Empty);
        }
        catch (Exception exception)
        {
            ShowErrorMessage(exception.Message);
        }
    }


    private bool Valid()
    {
        // A listen port is required only when IM is enabled.
        if (ImModel.ImChecked && string.IsNullOrEmpty(ImModel.ImListenPort))
        {
            ShowErrorMessage(ResourceControl.LoadResString("R29106", "请输入消息服务器监听端口"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// cancel
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        SendWinMessageCancel();
    }

    #endregion

    #region other function

    /// <summary>
    /// 客户端选中状态发生变化
    /// </summary>
    public void OnClientCheckedChanged(bool isChecked)
    {
        // Each handler stores the new check and then recomputes whether the remaining-message
        // option may be used.
        ImModel.ClientChecked = isChecked;
        ChangeRemainingIMAction();
    }

    /// <summary>
    /// 微信选中状态发生变化
    /// </summary>
    public void OnWxCheckedChanged(bool isChecked)
    {
        ImModel.WxChecked = isChecked;
        ChangeRemainingIMAction();
    }

    /// <summary>
    /// 钉钉选中状态发生变化
    /// </summary>
    public void OnDingCheckedChanged(bool isChecked)
    {
        ImModel.DingChecked = isChecked;
        ChangeRemainingIMAction();
    }

    /// <summary>
    /// fs选中状态发生变化
    /// </summary>
    public void OnFsCheckedChanged(bool isChecked)
    {
        ImModel.FsChecked = isChecked;
        ChangeRemainingIMAction();
    }


    private void ChangeRemainingIMAction()
    {
        // For example, Client with Ding checked disables the option, so Ok saves 0 even if it was
        // left checked.
        ImModel.RemainingMsgActionEnabled =
            ImModel.ClientChecked && !ImModel.WxChecked && !ImModel.DingChecked && !ImModel.FsChecked;
    }

    #endregion
}
