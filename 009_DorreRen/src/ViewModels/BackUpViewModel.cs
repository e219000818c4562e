/*
 * Runs the backup dialog, either for the whole system (app ID 0) or for one application. Init sets
 * the title, connects the backup repository, checks for an NFS file server and decides which
 * controls are shown and enabled. The three change handlers keep those controls and the file path
 * consistent as the user edits. Ok collects the checked paths and runs the backup inside a waiting
 * wrapper. Init must run first, because NFSExisted and Ok both use the repository it creates.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 备份窗口 ViewModel
    /// </summary>
    public partial class BackUpViewModel : ViewModelBase
    {
        /// <summary>
        /// 0表示备份总部，大于 0 表示应用ID
        /// </summary>
        private int m_iAppId;

        /// <summary>
        /// TCPIP 是否存在
        /// </summary>
        private bool m_bNFSExisted;

        /// <summary>
        /// 备份 Repo
        /// </summary>
        private ESBackUpRepo m_oBackupRepo;

        /// <summary>
        /// Passed by reference to BackupApps, which may replace it; nothing else here reads it.
        /// </summary>
        private string m_sIndexList = "";

        /// <summary>
        /// 属性模型
        /// </summary>
        [ObservableProperty]
        private BackUpModel _BackUpModel = new();

        public BackUpViewModel()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="appId"></param>
        public void Init(int appId)
        {
            m_iAppId = appId;
            if (appId == 0)
            {
                BackUpModel.WinTitle = ResourceControl.LoadResString("38413", "完整备份整个系统");
            }
            else
            {
                BackUpModel.WinTitle = ResourceControl.LoadResString("44240", "备份应用系统");
            }

            m_oBackupRepo = new ESBackUpRepo();
            m_oBackupRepo.Connect(Global.g_connState, "", "");
            // Must follow Connect, since the check queries the repository.
            m_bNFSExisted = NFSExisted();

            BackUpModel.BackupDBChecked = true;
            // In local-path mode the user picks the database folder. The file path has no control
            // of its own; the change handlers copy the database path into it.
            if (Global.NeedChooseLocalPath())//map
            {
                BackUpModel.DbOnServerVisible = false;
                BackUpModel.BtnDBPathEnabled = true;

                BackUpModel.BtnFilePathEnabled = false;
                BackUpModel.TxtFilePathEnabled = false;

                if (!m_bNFSExisted)
                {
                    BackUpModel.BackUpFileChecked = false;
                    BackUpModel.BackUpFileEnabled = false;
                }
            }
            else
            {
                // In server mode the database target is on the server, and only file backup gets a
                // folder picker. Without an NFS server, every file-backup control is disabled.
                BackUpModel.DbOnServerVisible = true;
                BackUpModel.BtnDBPathEnabled = false;
                if (!m_bNFSExisted)
                {
                    BackUpModel.BackUpFileChecked = false;
                    BackUpModel.BackUpFileEnabled = false;
                    BackUpModel.TxtFilePathEnabled = false;
                    BackUpModel.BtnFilePathEnabled = false;
                }
            }
        }

        public void BackupDBCheckedChanged(bool isChecked)
        {
            // Any database path is discarded on every toggle, whether it is checked or unchecked.
            BackUpModel.DBPath = "";
            if (isChecked)
            {
                // The text box is enabled in both modes, but the folder button only in local-path
                // mode.
                if (Global.NeedChooseLocalPath())
                {
                    BackUpModel.BtnDBPathEnabled = true;
                }
                BackUpModel.TxtDBPathEnabled = true;
            }
            else
            {
                BackUpModel.BtnDBPathEnabled = false;
                BackUpModel.TxtDBPathEnabled = false;
            }
        }

        public void BackUpFileCheckedChanged(bool isChecked)
        {
            if (!isChecked)
            {
                BackUpModel.TxtFilePathEnabled = false;
                BackUpModel.BtnFilePathEnabled = false;
            }
            else
            {
                if (Global.NeedChooseLocalPath())//电脑端
                {
                    // Local mode: the file path mirrors the database path, e.g. /mnt/bak becomes
                    // /mnt/bak.
                    BackUpModel.FilePath = BackUpModel.DBPath;
                }
                else
                {
                    // Server mode: the text box stays disabled, so the path can only come from the
                    // folder picker.
                    BackUpModel.TxtFilePathEnabled = false;
                    BackUpModel.BtnFilePathEnabled = true;
                }
            }
        }

        public void DBPathTextChanged()
        {
            // Keeps the mirror current while the database path is edited, but only when file
            // backup is possible and chosen.
            if (Global.NeedChooseLocalPath() && m_bNFSExisted && BackUpModel.BackUpFileChecked)
            {
                BackUpModel.FilePath = BackUpModel.DBPath;
            }
        }

        /// <summary>
        /// TCPIP 是否存在
        /// </summary>
        /// <returns></returns>
        private bool NFSExisted()
        {
            // App ID 0 checks for an NFS server for the whole system; any other ID checks for that
            // application.
            if (m_iAppId == 0)
            {
                return m_oBackupRepo.FindNFSServer();
            }
            else
            {
                return m_oBackupRepo.FindNFSServer(m_iAppId);
            }
        }

        /// <summary>
        /// 数据库备份路径
        /// </summary>
        [RelayCommand]
        private async Task DBPathClick()
        {
            // Stores whatever folder string the picker returns, shown over the main window.
            BackUpModel.DBPath = await PubHelper.OpenOneFolder(Global.MainWnd);
        }

        /// <summary>
        /// 文件备份路径
        /// </summary>
        [RelayCommand]
        private async Task FilePathClick()
        {
            BackUpModel.FilePath = await PubHelper.OpenOneFolder(Global.MainWnd);
        }

        /// <summary>
        /// 确定
        /// </summary>
        [RelayCommand]
        internal async void Ok()
        {
            try
            {
                string sDBPath;
                string sFilePath;

                // An unchecked option contributes an empty path, and BackupApps receives it as is.
                if (BackUpModel.BackupDBChecked)
                {
                    sDBPath = BackUpModel.DBPath.Trim();
                }
                else
                {
                    sDBPath = "";
                }

                if (BackUpModel.BackUpFileChecked)
                {
                    sFilePath = BackUpModel.FilePath.Trim();
                }
                else
                {
                    sFilePath = "";
                }

                // When neither database nor file backup is checked, nothing is run here and the
                // dialog closes as OK.
                if (BackUpModel.BackupDBChecked || BackUpModel.BackUpFileChecked)//可以不备份数据库，只备份文件
                {
                    // Both early returns keep the dialog open without a message. A checked
                    // database backup needs a path, and at least one path must be non-empty.
                    if (BackUpModel.BackupDBChecked && string.IsNullOrEmpty(sDBPath)) return;//选择本地备份，但实际也无本地备份的路径，返回
                    if (string.IsNullOrEmpty(sDBPath) && string.IsNullOrEmpty(sFilePath)) return;
                    bool ret = await ExecuteWaitingMethod(async () =>
                    {
                        if (m_iAppId == 0)//备份整个系统
                        {
                            ESApplicationRepo oAppRepo = new ESApplicationRepo();
                            oAppRepo.Connect(Global.g_connState, "", "");
                            // Whole-system backup passes mode 1 and every application ID as one
                            // string. With no applications, the lambda returns false.
                            string ids = oAppRepo.GetAllAppIds();
                            if (string.IsNullOrEmpty(ids)) return false;
                            if (!m_oBackupRepo.BackupApps(1, ids, sDBPath, ref m_sIndexList, sFilePath))
                            {
                                ShowErrorMessage(m_oBackupRepo.ErrDescription);
                                return false;
                            }
                        }
                        else
                        {
                            // 备份应用系统
                            if (!m_oBackupRepo.BackupApps(0, m_iAppId.ToString(), sDBPath, ref m_sIndexList, sFilePath))
                            {
                                ShowErrorMessage(m_oBackupRepo.ErrDescription);
                                return false;
                            }
                        }

                        return true;
                    }, "", true);

                    // False means an error was already shown or there were no applications, so the
                    // dialog stays open.
                    if (!ret) return;
                }

                SendWinMessageOk("");
            }
            catch (Exception ex)
            {
                // Exceptions from path handling or the backup are shown here, and the dialog stays
                // open.
                ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
