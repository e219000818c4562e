/*
 * Edits the IP list in the system settings: Init reads the settings once to fill the model, and Ok
 * re-reads them, replaces only IpList and saves the whole object back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class SafeIpViewModel : ViewModelBase
    {
        /// <summary>
        /// Connected in Init and reused by Ok for both GetOption and SetOption.
        /// </summary>
        private ESSysSettingRepo? m_oESSysSettingRepo;
        [ObservableProperty]
        SafeIpModel? _SafeIpModel = new SafeIpModel();

        public SafeIpViewModel()
        {
            Init();
        }

        private void Init()
        {
            m_oESSysSettingRepo = new ESSysSettingRepo();
            m_oESSysSettingRepo.Connect(Global.g_connState, "", "");
            cESSysSetting oSysSetting = m_oESSysSettingRepo.GetOption();
            if (oSysSetting == null)
            {
                ShowErrorMessage(m_oESSysSettingRepo.ErrDescription);
                return;
            }
            SafeIpModel.Ip = oSysSetting.IpList;
            // The checkbox starts ticked only when a non-empty IP list is stored.
            SafeIpModel.IpChecked = oSysSetting.IpList != "";
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Settings are fetched again rather than built new, so every field other than
                // IpList is written back as read.
                cESSysSetting oSysSetting = m_oESSysSettingRepo.GetOption();
                if (oSysSetting == null)
                {
                    ShowErrorMessage(m_oESSysSettingRepo.ErrDescription);
                    return;
                }
                // An unticked box saves an empty list, which clears the stored IPs.
                oSysSetting.IpList = SafeIpModel.IpChecked ? SafeIpModel.Ip : "";
                // The success message is sent only when SetOption reports success.
                if (!m_oESSysSettingRepo.SetOption(oSysSetting))
                {
                    ShowErrorMessage(m_oESSysSettingRepo.ErrDescription);
                    return;
                }

                SendWinMessageOk("");
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
                return;
            }
        }

        [RelayCommand]
        void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
