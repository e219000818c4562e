/*
 * View model for the dialog that creates or edits a log backup plan. Init fills the bound model
 * with defaults and, for a nonzero task id, loads the stored plan and turns its comma-separated
 * application ids into names. Ok and Execute follow the same path: Valid checks the form, then
 * GetProp copies the form onto the held plan. Ok then saves the plan and sends a refresh notice,
 * while Execute runs the backup at once. Init must run before any command, because it creates the
 * repository and plan object those commands use.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CLDBCommon;
using VeltaTra;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System;

namespace DorreRen.ViewModels
{
    public partial class LogBkplanViewModel : ViewModelBase
    {
        /// <summary>
        /// Id of the plan being edited; 0 means a new plan, which is the case Init tests for.
        /// </summary>
        private int m_iTaskId = 0;
        /// <summary>
        /// Created and connected in Init, then used by Valid, Ok and Execute, so Init must run
        /// first.
        /// </summary>
        private ESLogBKPlanRepo? m_oBackPlanRepo;
        /// <summary>
        /// Loaded in Init for an existing id, otherwise a new instance; GetProp writes the form
        /// into it before it is saved or executed.
        /// </summary>
        private ESLogBKPlan? m_oEsBackPlan;

        #region 页面绑定属性
        [ObservableProperty]
        private LogBkplanModel _BkplanModel = new LogBkplanModel();
        /// <summary>
        /// Kept outside the bound model: Init swaps in the stored plan's schedule, and GetProp
        /// stores this object on the plan.
        /// </summary>
        private ESSchedule m_oSchedule = new ESSchedule();
        /// <summary>
        /// Application id list that GetProp writes to the plan; Init builds it from the stored
        /// plan's ids.
        /// </summary>
        private string m_sAppIds = "";
        public ESSchedule Schedule => m_oSchedule;
        public string AppIds
        {
            set => m_sAppIds = value;
            get => m_sAppIds;
        }

        /// <summary>
        /// Passes straight through to the model, so Valid's non-empty check sees whatever is
        /// assigned here.
        /// </summary>
        public string AppNames
        {
            set => BkplanModel.AppNames = value;
            get => BkplanModel.AppNames;
        }
        #endregion
        public LogBkplanViewModel()
        {
        }

        /// <summary>
        /// Returns false after showing the repository's error if reading the plan or any of its
        /// applications fails, and true otherwise.
        /// </summary>
        public bool Init(int taskld = 0)
        {
            this.m_iTaskId = taskld;
            // 绑定列表值
            BkplanModel.BKName = ResourceControl.LoadResString(3605, "新备份计划");
            // The default backup path is the application's base directory.
            BkplanModel.BKPath = AppDomain.CurrentDomain.BaseDirectory;
            // Adds three delete-unit entries keyed 0, 1 and 2, labelled from resources 3609 to
            // 3611; entry 1 is the default.
            for (int i = 0; i < 3; i++)
            {
                BkplanModel.DelUnitList.Add(new ComboBoxKeyValue(i, ResourceControl.LoadResString(3609 + i, "")));
            }
            BkplanModel.DelUnitListSelected = BkplanModel.DelUnitList[1];

            // 连接仓库
            m_oBackPlanRepo = new ESLogBKPlanRepo();
            // A new plan also needs this connection, because Valid and Ok use the repository.
            m_oBackPlanRepo.Connect(Global.g_connState);
            if (this.m_iTaskId != 0)
            {
                // 读取数据
                m_oEsBackPlan = m_oBackPlanRepo.GetOne(m_iTaskId);
                // GetOne reports failure through ErrNumber, not by its return value, so it is
                // checked before the plan is read.
                if (m_oBackPlanRepo.ErrNumber != 0)
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return false;
                }
                BkplanModel.BKName = m_oEsBackPlan.TaskName;
                // 备份路径
                BkplanModel.BKPath = m_oEsBackPlan.Path;
                // 修改当前数据
                if (m_oEsBackPlan.DelOld)
                    BkplanModel.DelChecked = true;
                else
                    BkplanModel.DelChecked = false;
                // The count is shown as text; GetProp parses it back into an int.
                BkplanModel.DelNum = m_oEsBackPlan.DelNum.ToString();
                // The stored DelUnit is used directly as an index, so it must be 0 to 2 to match
                // the list built above.
                BkplanModel.DelUnitListSelected = BkplanModel.DelUnitList[m_oEsBackPlan.DelUnit];
                // 计划
                m_oSchedule = m_oEsBackPlan.Schedule;
                // Sche holds only the description text that Valid checks; the schedule itself
                // stays in m_oSchedule.
                BkplanModel.Sche = m_oSchedule.Description();
                BkplanModel.ClearLogChecked = m_oEsBackPlan.ClearLog;

                // 日志范围
                BkplanModel.OptLogChecked = m_oEsBackPlan.OptLogEnable;
                BkplanModel.LoginLogChecked = m_oEsBackPlan.LoginLogEnable;
                BkplanModel.ImLogChecked = m_oEsBackPlan.ImLogEnable;
                BkplanModel.MailLogChecked = m_oEsBackPlan.MailLogEnable;
                BkplanModel.SmsLogChecked = m_oEsBackPlan.SmsLogEnable;

                //应用服务
                ESApplicationRepo oRepo = new ESApplicationRepo();
                oRepo.Connect(Global.g_connState, "", "");
                // Splitting "" gives one empty element, which is why the loop below is guarded by
                // the IsNullOrEmpty test. Each id must parse as an int, or int.Parse throws, and
                // Init does not catch that.
                String[] appIdsOld = m_oEsBackPlan.AppIds.Split(',');
                string sAppName = "";
                if (!string.IsNullOrEmpty(m_oEsBackPlan.AppIds))
                {
                    // 添加拼接应用字符串
                    cESApplication oItem;
                    for (int i = 0; i < appIdsOld.Length; i++)
                    {
                        oItem = oRepo.GetOne(int.Parse(appIdsOld[i]));
                        if (oRepo.ErrNumber != 0)
                        {
                            ShowErrorMessage(oRepo.ErrDescription);
                            return false;
                        }
                        // Each application found appends its id and name; for example, ids "3,7"
                        // lead to two lookups and two additions to each list.
                        Pubfunc.f_appItemToList(oItem.AppId.ToString(), ref m_sAppIds);
                        Pubfunc.f_appItemToList(oItem.AppName, ref sAppName);
                    }
                }
                // The plan's id list is replaced by the list rebuilt from the applications that
                // were found.
                m_oEsBackPlan.AppIds = m_sAppIds;
                BkplanModel.AppNames = sAppName;
            }
            else
            {
                // A new plan starts from the entity's own defaults, including its TaskName, which
                // Valid compares against.
                m_oEsBackPlan = new ESLogBKPlan();
            }
            return true;
        }

        #region 页面接收命令
        [RelayCommand]
        private void SelectApp()
        {
            // Asks the view to open the application selection window.
            SendWinMessageOpenFrom(typeof(frm_SelApp));
        }

        [RelayCommand]
        private async void SelBKPath()
        {
            // A null or empty result means no folder was chosen, and the current path is kept.
            string sPath = await PubHelper.OpenOneFolder(Global.MainWnd);
            if (string.IsNullOrEmpty(sPath))
                return;
            BkplanModel.BKPath = sPath;
        }

        [RelayCommand]
        private void SetSche()
        {
            // Asks the view to open the schedule window.
            SendWinMessageOpenFrom(typeof(frm_Schedule));
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // 先检查数据有效性
                if (!Valid())
                    return;
                // 获取数据 
                GetProp(m_oEsBackPlan);
                // Save takes the plan by ref, so the repository may replace the held instance.
                if (!m_oBackPlanRepo.Save(ref m_oEsBackPlan))
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return;
                }
                // After a successful save, a notice with the LogBkPlanRefresh operation and no
                // payload is sent to the server in the global connection state.
                cIMA oIma = new cIMA();
                cMsgInfo oMsg = new cMsgInfo();
                oMsg.MsgType = CESEnum_IMmsgType.Notice;
                oMsg.ESop = CESEnum_IMesop.LogBkPlanRefresh;
                // 只是刷新对应程序，故不需要传递信息
                oIma.SendMsg(Global.g_connState.server, Global.g_connState.port, Global.g_connState.proxy, oMsg);
                // 关闭页面
                SendWinMessageOk();
                return;
            }
            catch (Exception e)
            {
                // Exceptions from parsing, saving or sending are shown as messages, and the dialog
                // stays open.
                ShowErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// Checks in this order: applications, schedule, name, name uniqueness, path, and at least
        /// one log type. It stops at the first failure and shows that failure's message.
        /// </summary>
        private bool Valid()
        {
            if (string.IsNullOrEmpty(BkplanModel.AppNames.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3614, ""));
                return false;
            }
            if (string.IsNullOrEmpty(BkplanModel.Sche.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3617, ""));
                return false;
            }
            if (string.IsNullOrEmpty(BkplanModel.BKName.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3618, ""));
                return false;
            }
            // Uniqueness is checked only when the trimmed name differs from the plan's current
            // name, so an edited plan that keeps its name does not clash with itself.
            if (BkplanModel.BKName.Trim() != m_oEsBackPlan.TaskName)
            {
                if (m_oBackPlanRepo.CheckUnique(BkplanModel.BKName.Trim()) == false)
                {
                    // A false result is either a repository error (ErrNumber set) or a name that
                    // is already taken; each shows its own message.
                    if (m_oBackPlanRepo.ErrNumber != 0)
                    {
                        ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    }
                    else
                    {
                        ShowErrorMessage(ResourceControl.GetErrMsg(3619, new string[] { BkplanModel.BKName.Trim() }));
                    }
                    return false;
                }
            }
            if (string.IsNullOrEmpty(BkplanModel.BKPath.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(3629, ""));
                return false;
            }
            // At least one of the five log types must be selected.
            if ((BkplanModel.OptLogChecked == false) && (BkplanModel.LoginLogChecked == false) && (BkplanModel.ImLogChecked == false) && (BkplanModel.MailLogChecked == false) && (BkplanModel.SmsLogChecked == false))
            {
                ShowErrorMessage(ResourceControl.LoadResString("R50313", "请至少选择一项日志范围"));
                return false;
            }
            return true;
        }
        private void GetProp(ESLogBKPlan plan)
        {
            plan.TaskName = BkplanModel.BKName.Trim();
            plan.Path = BkplanModel.BKPath.Trim();
            plan.Schedule = m_oSchedule;
            plan.DelOld = BkplanModel.DelChecked;
            // An empty count becomes 0; non-numeric text makes int.Parse throw, and the callers'
            // catch blocks show that error.
            plan.DelNum = string.IsNullOrEmpty(BkplanModel.DelNum.Trim()) ? 0 : int.Parse(BkplanModel.DelNum.Trim());
            // The selected entry's key (0 to 2) becomes the stored unit.
            plan.DelUnit = int.Parse(BkplanModel.DelUnitListSelected.key.ToString());
            plan.AppIds = m_sAppIds;
            plan.ClearLog = BkplanModel.ClearLogChecked;

            // 日志范围
            int scope = 0;
            // Builds a bit mask: operation 1, login 2, IM 4, mail 8, SMS 16. For example, login
            // plus mail gives 0x02 + 0x08 = 10. Each bit is added at most once, so addition works
            // like OR here.
            if (BkplanModel.OptLogChecked)
                scope += 0x01;
            if (BkplanModel.LoginLogChecked)
                scope += 0x02;
            if (BkplanModel.ImLogChecked)
                scope += 0x04;
            if (BkplanModel.MailLogChecked)
                scope += 0x08;
            if (BkplanModel.SmsLogChecked)
                scope += 0x10;
            plan.LogScope = scope;
        }
        /// <summary>
        /// Runs the backup right away with the current form values, but does not save the plan.
        /// </summary>
        [RelayCommand]
        private void Execute()
        {
            try
            {
                // 先检查数据有效性
                if (!Valid())
                    return;
                // 获取数据 
                GetProp(m_oEsBackPlan);
                // 执行备份
                if (!m_oBackPlanRepo.Exec(m_oEsBackPlan))
                {
                    ShowErrorMessage(m_oBackPlanRepo.ErrDescription);
                    return;
                }
                // On success the dialog stays open.
                ShowSuccessMessage(ResourceControl.LoadResString(3615, "备份已成功执行。"));
                return;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }
        [RelayCommand]
        private void Cancel()
        {
            // Closes the dialog as cancelled without saving.
            SendWinMessageCancel();
        }
        #endregion
    }
}
