/*
 * View model for a dialog that creates or edits a backup plan. Init fills BkplanModel with
 * defaults, or, for a non-zero task id, with the stored plan and the names of its applications,
 * and then calls NFSExisted to set whether the copy-to-NFS controls are enabled. Ok and Execute
 * take the same path: Valid checks the form, GetProp copies it into m_oEsBackPlan, and then the
 * repository either saves the plan (Ok also notifies a local service) or runs it at once
 * (Execute). Init must run before any command, because it creates the repository connection and
 * the plan object that they use.
 */
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeltaTra;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
namespace DorreRen.ViewModels
{
    public partial class BkplanViewModel : ViewModelBase
    {
        /// <summary>
        /// Zero means a new plan; any other value is the id of the stored plan being edited.
        /// </summary>
        private int m_iTaskId;
        private ESBKPlanRepo m_oBackPlanRepo;
        /// <summary>
        /// Loaded from the repository when editing, otherwise a fresh instance; GetProp writes into
        /// it and Save or Exec consumes it, so it is null until Init runs.
        /// </summary>
        private cESBKPlan m_oEsBackPlan;

        [ObservableProperty]
        private BkplanModel _BkplanModel = new BkplanModel();
        /// <summary>
        /// Returns the same instance that GetProp stores into the plan, so changes made to this
        /// object reach the plan when it is saved or executed.
        /// </summary>
        public ESSchedule Schedule { get => m_oSchedule; }
        private ESSchedule m_oSchedule = new ESSchedule(); //计划任务
        /// <summary>
        /// Comma-separated application ids; Init rebuilds it from the stored plan, and NFSExisted
        /// and GetProp read it. An empty string means no application is chosen.
        /// </summary>
        private string m_sAppIds = "";
        public string AppIds { get => m_sAppIds; set => m_sAppIds = value; }
        /// <summary>
        /// Forwards to the model, so the displayed names and the names Valid checks are one value.
        /// </summary>
        public string AppNames { get => BkplanModel.AppNames; set => BkplanModel.AppNames = value; }
        public BkplanViewModel()
        {
        }

        /// <summary>
        /// Returns false when the dialog should not open: a load error from the plan or application
        /// repositories.
        /// </summary>
        public bool Init(int taskld = 0)
        {
            m_iTaskId = taskld;
            // In local-path mode the path box and its browse button are enabled; otherwise only
            // the button is disabled and the box's enabled state is left as it was.
            if (Global.NeedChooseLocalPath())
            {
                BkplanModel.LblBKPath = ResourceControl.LoadResString(3601);
                BkplanModel.TxtBKPathEnabled = true;
                BkplanModel.BtnBKPathEnabled = true;
            }
            else
            {
                BkplanModel.LblBKPath = ResourceControl.LoadResString(3616);
                BkplanModel.BtnBKPathEnabled = false;
            }

            BkplanModel.BKName = ResourceControl.LoadResString(3605, "新备份计划");
            BkplanModel.BKPath = AppDomain.CurrentDomain.BaseDirectory;

            // Builds combo entries with keys 0, 1 and 2 and texts from resources 3609 to 3611,
            // with key 1 as the default. Editing later uses the stored DelUnit as an index into
            // this list, so it must be between 0 and 2.
            for (int i = 0; i < 3; i++)
            {
                BkplanModel.DelUnitList.Add(new ComboBoxKeyValue(i, ResourceControl.LoadResString(3609 + i)));
            }
            BkplanModel.DelUnitListSelected = BkplanModel.DelUnitList[1];
            m_oBackPlanRepo = new ESBKPlanRepo();
            // This connection stays open for Valid, Ok and Execute.
            m_oBackPlanRepo.Connect(Global.g_connState, "", "");

            #region 编辑时
            if (m_iTaskId != 0)
            {
                m_oEsBackPlan = m_oBackPlanRepo.GetOne(m_iTaskId);
                // Any non-zero ErrNumber stops Init, so the dialog never opens with a half-loaded
                // plan.
                if (m_oBackPlanRepo.ErrNumber != 0)
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return false;
                }

                BkplanModel.BKName = m_oEsBackPlan.TaskName;
                BkplanModel.BKPath = m_oEsBackPlan.Path;

                if (m_oEsBackPlan.DelOld)
                {
                    BkplanModel.DelChecked = true;
                }
                else
                {
                    BkplanModel.DelChecked = false;
                }

                BkplanModel.DelNum = m_oEsBackPlan.DelNum.ToString();
                BkplanModel.DelUnitListSelected = BkplanModel.DelUnitList[m_oEsBackPlan.DelUnit];
                m_oSchedule = m_oEsBackPlan.Schedule;
                BkplanModel.Sche = m_oSchedule.Description();

                //加载应用
                ESApplicationRepo appRepo = new ESApplicationRepo();
                appRepo.Connect(Global.g_connState, "", "");
                // Splitting an empty string yields one empty element, which int.Parse would
                // reject; the emptiness check below skips the loop in that case.
                string[] appIds = m_oEsBackPlan.AppIds.Split(',');
                string appNames = "";
                if (!string.IsNullOrEmpty(m_oEsBackPlan.AppIds))
                {
                    foreach (var item in appIds)
                    {
                        var app = appRepo.GetOne(int.Parse(item));
                        if (appRepo.ErrNumber != 0)
                        {
                            ShowErrorMessage(appRepo.ErrDescription);
                            return false;
                        }
                        // Ids and names are appended through the ref parameters in the same order,
                        // so the id list is rebuilt from the ids the repository returned. The ids
                        // are added to whatever m_sAppIds already holds.
                        Pubfunc.f_appItemToList(app.AppId.ToString(), ref m_sAppIds, ",");
                        Pubfunc.f_appItemToList(app.AppName, ref appNames, ",");
                    }
                }
                // The plan's id list is replaced with the rebuilt one.
                m_oEsBackPlan.AppIds = m_sAppIds;
                BkplanModel.AppNames = appNames;

                if (m_oEsBackPlan.BkNFSFile)
                {
                    BkplanModel.BKFileChecked = true;
                    BkplanModel.BKFile = m_oEsBackPlan.FilePath;
                }
                else
                {
                    BkplanModel.BKFileChecked = false;
                }
            }
            else
            {
                m_oEsBackPlan = new cESBKPlan();
            }
            #endregion
            // Deleting old backups is only offered in local-path mode; otherwise it is forced off,
            // even if the stored plan had it on.
            BkplanModel.ChkDelEnabled = Global.NeedChooseLocalPath(); //用户选择数据库备份存放路径时才允许删除旧的备份
            if (!Global.NeedChooseLocalPath())
            {
                BkplanModel.DelChecked = false;
            }

            // Only the side effects matter here: the enabled flags for the NFS checkbox and its
            // browse button.
            NFSExisted();

            return true;
        }

        /// <summary>
        /// Called when the copy-to-file box is toggled. In local-path mode the copy target is set
        /// to the backup path and the browse button is not enabled.
        /// </summary>
        public void BKFileCheckedChanged(bool isChecked)
        {
            if (isChecked)
            {
                //当用户选择备份时拷贝到本地时强制用户选择数据库服务器上的存放路径
                if (Global.NeedChooseLocalPath())
                {
                    BkplanModel.BKFile = BkplanModel.BKPath;
                }
                else
                {
                    BkplanModel.BtnFilePathEnabled = true;
                }
            }
            else
            {
                BkplanModel.BtnFilePathEnabled = false;
            }
        }

        /// <summary>
        /// Checks the selected application ids in order and stops at the first one that has an NFS
        /// server. The outcome is carried by the enabled flags, since the method returns true on
        /// every path.
        /// </summary>
        public bool NFSExisted()
        {
            bool existed = false;
            ESBackUpRepo backupRepo = new ESBackUpRepo();
            backupRepo.Connect(Global.g_connState, "", "");

            // With no application selected, existed stays false and both the copy checkbox and its
            // button are disabled.
            if (!string.IsNullOrEmpty(m_sAppIds))
            {
                var appIds = m_sAppIds.Split(',');
                for (int i = 0; i < appIds.Length; i++)
                {
                    if (backupRepo.FindNFSServer(int.Parse(appIds[i])))
                    {
                        existed = true;
                        break;
                    }
                }
            }
            if (existed)
            {
                BkplanModel.ChkBKFileEnabled = true;
                //用户选择数据库备份存放路径时，数据库备份文件不允许拷贝到NFS路径
                if (Global.NeedChooseLocalPath())
                {
                    BkplanModel.BtnFilePathEnabled = false;
                }
                else if(BkplanModel.BKFileChecked) //拷贝文件到NFS
                {
                    BkplanModel.BtnFilePathEnabled = true;
                }
            }
            else
            {
                BkplanModel.ChkBKFileEnabled = false;
                BkplanModel.BtnFilePathEnabled = false;
            }
            return true;
        }

        [RelayCommand]
        private void SelectApp()
        {
            SendWinMessageOpenFrom(typeof(frm_SelApp));
        }

        [RelayCommand]
        private async void SelBKPath()
        {
            // A null or empty result means the folder dialog was cancelled, and the current path
            // is kept.
            var folderPath = await PubHelper.OpenOneFolder(Global.MainWnd);
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }
            BkplanModel.BKPath = folderPath;
        }

        [RelayCommand]
        private async void SelFilePath()
        {
            var folderPath = await PubHelper.OpenOneFolder(Global.MainWnd);
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }
            BkplanModel.BKFile = folderPath;
        }

        [RelayCommand]
        private void SetSche()
        {
            SendWinMessageOpenFrom(typeof(frm_Schedule));
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Order matters: Valid first, then GetProp fills the plan, then Save takes it by
                // ref, so m_oEsBackPlan may be replaced by the repository's instance.
                if (!Valid())
                {
                    return;
                }

                GetProp(m_oEsBackPlan);
                if (!m_oBackPlanRepo.Save(ref m_oEsBackPlan))
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return;
                }

                //向ESSysMA发送应用状态改变通知  arouse ismaserver to refresh monitordb
                cIMA ima = new cIMA();
                cMsgInfo esMsgInfo = new cMsgInfo();
                esMsgInfo.MsgType = CESEnum_IMmsgType.IStatusMsg;
                esMsgInfo.ESop = CESEnum_IMesop.ISBkPlanChg;
                ima.SendMsg("127.0.0.1", Global.g_connState.port, Global.g_connState.proxy, esMsgInfo);

                SendWinMessageOk();
            }
            catch (Exception ex)
            {
                // This also catches int.Parse failures and directory-creation errors raised in
                // GetProp.
                ShowErrorMessage(ex.Message);
            }
        }

        private bool Valid()
        {
            if (string.IsNullOrEmpty(BkplanModel.AppNames.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3614));
                return false;
            }
            if (string.IsNullOrEmpty(BkplanModel.Sche.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3617));
                return false;
            }
            if (string.IsNullOrEmpty(BkplanModel.BKName.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3618));
                return false;
            }
            // The uniqueness check is skipped when the name equals the loaded plan's TaskName.
            // When CheckUnique fails, a non-zero ErrNumber is reported as a repository error;
            // otherwise the name is a duplicate.
            if (BkplanModel.BKName.Trim() != m_oEsBackPlan.TaskName && !m_oBackPlanRepo.CheckUnique(BkplanModel.BKName.Trim()))
            {
                if (m_oBackPlanRepo.ErrNumber != 0)
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return false;
                }
                ShowErrorMessage(ResourceControl.GetErrMsg(3619, BkplanModel.BKName.Trim()));
                return false;
            }
            if (string.IsNullOrEmpty(BkplanModel.BKPath.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3621));
                return false;
            }
            // A copy target is required only when copying is checked.
            if (BkplanModel.BKFileChecked && string.IsNullOrEmpty(BkplanModel.BKFile))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3622));
                return false;
            }
            return true;
        }

        private void GetProp(cESBKPlan plan)
        {
            plan.TaskName = BkplanModel.BKName.Trim();
            plan.Path = BkplanModel.BKPath.Trim();
            plan.Schedule = m_oSchedule;
            plan.DelOld = BkplanModel.DelChecked;
            // A blank count becomes 0; non-numeric text throws a FormatException, which Ok or
            // Execute catches and shows.
            plan.DelNum = string.IsNullOrEmpty(BkplanModel.DelNum.Trim()) ? 0 : int.Parse(BkplanModel.DelNum.Trim());
            // The unit is the selected combo key, 0 to 2 as built in Init.
            plan.DelUnit = int.Parse(BkplanModel.DelUnitListSelected.key.ToString());
            plan.AppIds = m_sAppIds;
            plan.BkNFSFile = BkplanModel.BKFileChecked;
            // When copying is unchecked, the file path is cleared so no stale target is stored.
            plan.FilePath = BkplanModel.BKFileChecked ? BkplanModel.BKFile : "";

            // In local-path mode the backup folder is created here, before Save or Exec runs, so
            // the folder exists even if that call then fails.
            if (Global.NeedChooseLocalPath() && !Directory.Exists(plan.Path))
            {
                Directory.CreateDirectory(plan.Path);
            }
        }

        /// <summary>
        /// 立即备份
        /// </summary>
        [RelayCommand]
        private void Execute()
        {
            try
            {
                if (!Valid())
                {
                    return;
                }

                GetProp(m_oEsBackPlan);
                // Runs the plan with the current form values through Exec without calling Save;
                // GetProp updates only the in-memory plan.
                if (!m_oBackPlanRepo.Exec(m_oEsBackPlan))
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return;
                }

                ShowSuccessMessage(ResourceControl.LoadResString(3615, "备份已成功执行。"));
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
