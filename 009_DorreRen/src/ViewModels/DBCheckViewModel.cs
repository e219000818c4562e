/*
 * Runs a database check for one application's database, shows the result rows in a grid, and lets
 * the user repair the database after confirming. Init resolves the database name and a
 * DBMS-specific IDBM20 from the global connection state, then starts the check. The check and the
 * repair both write the shared table m_oDt, which is copied into the grid and scanned to decide
 * whether the resave option can be enabled. Repair only raises a confirmation; the repair itself
 * runs in AfterConfirm when the answer is Yes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using CLDBCommon;
using NPOI.SS.Formula.Functions;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using System.Data;

namespace DorreRen.ViewModels;

public partial class DBCheckViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _CanRepair;
    [ObservableProperty]
    private bool _ResaveSpecChecked;
    [ObservableProperty]
    private bool _ResaveSpecEnable;

    /// <summary>
    /// Assigned from outside; it must be set before Init, because InitGrd binds the check result to
    /// it.
    /// </summary>
    public UC_DataGrid grd;
    private IDBM20 m_oIDBM;
    private string m_sDB;
    private DataTable m_oDt;
    private string m_sHiddenCol;

    public DBCheckViewModel()
    {
    }

    public void Init(int appId)
    {
        ESApplicationRepo oESApplicationRepo = new ESApplicationRepo();
        oESApplicationRepo.Connect(Global.g_connState, "", "");
        cESApplication oESApplication = oESApplicationRepo.GetOne(appId);
        // A missing application stops here, so m_oIDBM stays unset and no check runs.
        if (oESApplication == null)
        {
            ShowErrorMessage(oESApplicationRepo.ErrDescription);
            return;
        }
        m_sDB = oESApplication.Db;
        m_oIDBM = IDBMFactory.CreateIDBM(Global.g_connState.dbmsType, Global.g_connState);
        InitGrd();
    }

    private async void InitGrd()
    {
        bool bRet = await this.ExecuteWaitingMethod(Check, ResourceControl.LoadResString("87329", "正在检测，请稍后..."), true);
        if (bRet == false)
        {
            return;
        }
        // The grid gets a copy of the table, so later changes to m_oDt do not reach the shown rows
        // until SetDataSource is called again.
        grd.SetDataSource(m_oDt.Copy(), m_sHiddenCol);
        CanRepair = true;
        // The resave option is offered only when no result row reports a failure.
        ResaveSpecEnable = CheckAllSucc();
        if(ResaveSpecEnable)
        {
            ResaveSpecChecked = true;
        }
    }

    private async Task<bool> Check()
    {
        m_oDt = m_oIDBM.DBCheck(m_sDB, ref m_sHiddenCol);
        if(m_oDt == null)
        {
            ShowErrorMessage(m_oIDBM.ErrDescription);
            return false;
        }
        return true;
    }

    private bool CheckAllSucc()
    {
        for (int i = 0; i < m_oDt.Rows.Count; i++)
        {
            // Column 1 holds the status and must be an int for this cast; a value of 1 counts as
            // failed. Example: statuses 0, 0, 1 return false, and an empty table returns true.
            if((int)m_oDt.Rows[i][1] == 1)
            {
                return false;
            }
        }
        return true;
    }

    [RelayCommand]
    internal async void Repair()
    {
        SendWinConfirmMessage(ResourceControl.LoadResString("87332", "修复数据库是不可逆的操作，请确认已将数据库进行备份，是否继续？"), "", ButtonEnum.YesNo, Icon.Question);
    }

    public async void AfterConfirm(ButtonResult res)
    {
        if (res == ButtonResult.Yes)
        {
            try
            {
                bool bRet = await this.ExecuteWaitingMethod(Repair_, ResourceControl.LoadResString("87330", "正在修复，请稍后..."), true);
                if (bRet == false)
                {
                    return;
                }
                grd.SetDataSource(m_oDt.Copy(), m_sHiddenCol);
                ResaveSpecEnable = CheckAllSucc();
                if (ResaveSpecEnable)
                {
                    ResaveSpecChecked = true;
                    ShowSuccessMessage(ResourceControl.LoadResString("87331", "修复完成"));
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message);
            }
        }
    }

    private async Task<bool> Repair_()
    {
        // m_oDt is passed by ref so the repair can hand back its updated results, and the resave
        // choice is forwarded as a flag.
        if (!m_oIDBM.DBRepair(m_sDB, ref m_oDt, ResaveSpecChecked))
        {
            ShowErrorMessage(m_oIDBM.ErrDescription);
            return false;
        }
        return true;
    }


    [RelayCommand]
    private void Cancel()
    {
        SendWinMessageCancel();
    }
}
