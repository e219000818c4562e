/*
 * Backs a login-log page: it fills an application combo box from the system database, then pages
 * the selected application's login records into the grid and pager that the view assigns to grd
 * and pgGrid. AppChanged opens a repository on the chosen application's database, and later
 * queries, exports and clears all go through that repository. So AppChanged has to run before
 * ShowGrid can fetch rows. Each query copies the date range into a shared filter, and exports
 * reuse it. Clearing takes two steps: ClearLog asks whether to export first, and ClearLoginLog
 * acts on the answer.
 */
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace DorreRen.ViewModels
{
    public partial class LoginLogViewModel:ViewModelBase
    {
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue>  _AppSource = new ObservableCollection<ComboBoxKeyValue>();
        [ObservableProperty]
        private ComboBoxKeyValue _AppSelected;
        [ObservableProperty]
        private DateTime _StartDate = DateTime.Now.Date;
        [ObservableProperty]
        private DateTime _EndDate = DateTime.Now.Date;
        /// <summary>
        /// Shared filter: ShowGrid writes the current dates into it, and SaveLoginLog exports with
        /// whatever range the last query used.
        /// </summary>
        private CESType_FilterLoginLog m_oFilter = new CESType_FilterLoginLog();
        /// <summary>
        /// Assigned only in AppChanged; ShowGrid, SaveLoginLog and ClearLoginLog all dereference
        /// it.
        /// </summary>
        private ESLoginLogRepo m_oRepo;
        public UC_DataGrid grd;
        public UC_Page pgGrid;

        public LoginLogViewModel() :base()
        {
           
        }

        public void Init()
        {
            InitCbo();
            ShowGrid();
           
        }

        private void InitCbo()
        {
            // Cleared first so that a repeated Init does not append duplicate entries.
            AppSource.Clear();
            ESApplicationRepo oRepo = new ESApplicationRepo();
            oRepo.Connect(Global.g_connState, "ESSystem");
            cESApplications lst = oRepo.GetList();
            if (oRepo.ErrNumber != 0)
            {
                ShowErrorMessage(oRepo.ErrDescription);
                return;
            }
            for (int i = 0; i < lst.Count; i++)
            {
                // The key is the application's database name, read back later through
                // key.ToString().
                AppSource.Add(new ComboBoxKeyValue(lst[i].Db, lst[i].AppName));
            }
            if (AppSource.Count > 0)
            {
                // With the first entry selected, the grid has something to query; with an empty
                // list AppSelected stays unset and ShowGrid returns without querying.
                AppSelected = AppSource[0];
            }

        }

        public void ShowGrid(int pageIndex=1)
        {
            if(AppSelected==null)
            { 
                return; 
            }
            string db = AppSelected.key.ToString();
            // recordNum is passed by ref, and the value GetAll leaves in it is the total handed to
            // the pager; the call asks for 50 rows of page pageIndex.
            int recordNum = 201;
            string dbNum = "";
            m_oFilter.startDate = StartDate;
            m_oFilter.endDate = EndDate;
            CLDBCommon.IESRecordset rs = m_oRepo.GetAll(m_oFilter, ref recordNum, 50, pageIndex);
            if(rs==null)
            {
                ShowErrorMessage(m_oRepo.ErrDescription);
                return;
            }
            // If the first column is _rowNum, dbNum is "1", otherwise "0"; this flag goes to the
            // grid along with the data.
            if (string.Equals(rs.get_fieldName(0), "_rowNum", StringComparison.OrdinalIgnoreCase))
            {
                dbNum = "1";
            }
            else
            {
                dbNum = "0";
            }
            DataTable dt = TransData.TransRs(rs);
            grd.SetDataSource(dt, dbNum);
            ShowPageInfo(recordNum, pageIndex);
        }

        private void ShowPageInfo(int recordNum,int pageIndex)
        {
            this.pgGrid.ShowPageInfo(recordNum, pageIndex);
        }

        public void PageIndexChanged()
        {
            int pageIndex = pgGrid.PageNum;
            ShowGrid(pageIndex);
        }

        public void AppChanged(ComboBoxKeyValue selected)
        {
            // Each selection change builds a new repository pointed at the selected database, and
            // the grid restarts at page 1.
            m_oRepo = new ESLoginLogRepo();
            CESTypeConnState connState = DorreRen.Public.Global.g_connState;
            connState.db = selected.key.ToString();
            m_oRepo.Connect(connState, "");
            ShowGrid(1);
        }

        [RelayCommand]
        private void Refresh()
        {
            ShowGrid(1);
        }
        [RelayCommand]
        private void SaveLog()
        {
            SaveLoginLog();
        }
        [RelayCommand]
        private void ClearLog()
        {
            if(AppSource.Count == 0)
            {
                return;
            }
            // Only the question is shown here; the chosen button arrives later in ClearLoginLog.
            ShowConfirmMessage(ResourceControl.LoadResString(52886, "清除前是否导出日志？"), "", MsBox.Avalonia.Enums.ButtonEnum.YesNoCancel, MsBox.Avalonia.Enums.Icon.Question);
        }

        private async void SaveLoginLog()
        {
            if (AppSource.Count == 0)
            {
                return;
            }
            // 只支持txt格式
            string fileName = await PubHelper.SaveFile(Avalonia.Controls.TopLevel.GetTopLevel(Global.MainWnd), "loginLog", "*.txt");
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            // Exports the records matching m_oFilter, meaning the dates of the last ShowGrid call,
            // not the current pickers if they changed since.
            if (m_oRepo.SaveSearchLogResult(m_oFilter, fileName) == false)
            {
                ShowErrorMessage(m_oRepo.ErrDescription);
                return;
            }
        }
        public async void ClearLoginLog(MsBox.Avalonia.Enums.ButtonResult res)
        {
            // Yes exports everything first and abandons the clear if the save dialog is cancelled
            // or the export fails; No clears without exporting; Cancel does nothing.
            if (res==MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                string fileName = await PubHelper.SaveFile(Avalonia.Controls.TopLevel.GetTopLevel(Global.MainWnd), "loginLog", "*.txt");
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }
                if (m_oRepo.SaveLog(fileName) == false)
                {
                    ShowErrorMessage(m_oRepo.ErrDescription);
                    return;
                }
            }
            else if(res== MsBox.Avalonia.Enums.ButtonResult.Cancel)
            {
                return;
            }
            // Runs the clear inside the waiting wrapper, then reloads page 1 even when clearing
            // reported an error.
            await ExecuteWaitingMethod(async () =>
            {
                if (!m_oRepo.ClearLog())
                {
                    ShowErrorMessage(m_oRepo.ErrDescription);
                }
            });
            ShowGrid(1);
        }

    }
}
