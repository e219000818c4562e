/*
 * View model for a dialog that asks whether to keep the current database, optionally backing it up
 * to a chosen folder, or to start a new one. The caller sets m_iDBType and m_sBakPath, then
 * frmSys_DBChoice_Load sets the defaults and which controls are shown. The radio and checkbox
 * setters show or hide the path and backup controls, and the path and backup controls stay hidden
 * for SQLite. OK copies the choices into the public fields and closes with DialogResult.OK; any
 * other close leaves Cancel.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DorreRen.Public;
using DorreRen.Views;

namespace DorreRen.ViewModels
{
    public partial class frmSys_DBChoiceViewModel : ViewModelBase
    {
        public bool m_bBackupDB; //确定后,调用方可直接使用该标志
        public bool m_bKeepDB;  //调用方可直接使用本标志
        /// <summary>
        /// Must be set before frmSys_DBChoice_Load, because the SQLite checks there and in
        /// RdoKeepChecked decide which controls are visible.
        /// </summary>
        public CLDBCommon.DBMSTypes m_iDBType;
        private frm_Base m_window;

        [ObservableProperty]
        private bool _txtPathVisible;
        [ObservableProperty]
        private bool _btnPathVisible;
        [ObservableProperty]
        private bool _chkBackUpVisible;

        /// <summary>
        /// Hand-written rather than generated, so checking the box also shows or hides the path box
        /// and button and copies the value into m_bBackupDB; this setter raises no change
        /// notification itself.
        /// </summary>
        public bool ChkBackUpChecked
        {
            get => _chkBackUpChecked;
            set
            {
                _chkBackUpChecked = value;
                BtnPathVisible = value;
                TxtPathVisible = value;
                
                m_bBackupDB = value;
            }
        }
        public bool RdoKeepChecked
        {
            get => _rdoKeepChecked;
            set
            {
                _rdoKeepChecked = value;
                // Only the radio being selected acts; the one being cleared, set to false, leaves
                // visibility untouched.
                if (value)
                {
                    TxtPathVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
                    BtnPathVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
                    ChkBackUpVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
                }
            }

        }
        public bool RdoNewChecked
        {
            get => _rdoNewChecked;
            set
            {
                _rdoNewChecked = value;
                if (value)
                {
                    TxtPathVisible = false;
                    BtnPathVisible = false;
                    ChkBackUpVisible = false;
                }
            }
        }
        public string m_sBakPath = "";

        private bool _rdoKeepChecked = true; //覆盖绑定
        private bool _rdoNewChecked = false;

        private bool _chkBackUpChecked = true; //覆盖绑定
        [ObservableProperty]
        private string _txtPathText = "";

        public frmSys_DBChoiceViewModel()
        {
        }
        public frmSys_DBChoiceViewModel(frm_Base me) : this()
        {
            m_window = me;
            // Preset to Cancel so closing the window any way other than OK reports Cancel.
            m_window.DialogResult = DialogResult.Cancel;

        }

        internal void frmSys_DBChoice_Load()
        {
            RdoKeepChecked = true;
            ChkBackUpChecked = true;
            TxtPathText = m_sBakPath;

            // Applied after the setters because ChkBackUpChecked has just made the path controls
            // visible, even for SQLite.
            TxtPathVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
            BtnPathVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
            ChkBackUpVisible = !(m_iDBType == CLDBCommon.DBMSTypes.SQLite);
        }

        internal async void btnPath_Click()
        {
            var dialog = new Avalonia.Controls.OpenFolderDialog()
            {
                Title = "请选择一个文件夹"
            };

            var result = await dialog.ShowAsync(m_window);
            // Null or empty means the folder dialog was dismissed, so the previous path is kept.
            if (!string.IsNullOrEmpty(result))
            {
                Console.WriteLine("你选择的文件夹: " + result);
                TxtPathText = result;
            }
        }

        internal void btnCancel_Click()
        {
            m_window.DialogResult = DialogResult.Cancel;
            m_window.Close();
        }

        internal void btnOK_Click()
        {
            m_sBakPath = TxtPathText;
            // Backup counts only when keeping the database; with New chosen it is false even if
            // the box stays checked.
            m_bBackupDB = RdoKeepChecked && ChkBackUpChecked;
            m_bKeepDB = RdoKeepChecked;
            m_window.DialogResult = DialogResult.OK;
            m_window.Close();
        }
    }
}
