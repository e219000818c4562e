/*
 * Lets the user reorder the direct child departments of one department and saves the new order as
 * 1-based order numbers. Init fills the grid with those children from the full department list.
 * That list is kept in m_oESDepts so that Ok updates and saves the same objects. The up and down
 * commands move the current grid row and then refresh which buttons are enabled.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using DorreRen.Models;
using CLDBCommon;

namespace DorreRen.ViewModels;

public partial class DeptOrderViewModel : ViewModelBase
{
    [ObservableProperty]
    private DeptOrderModel _DeptOrderModel = new DeptOrderModel();

    private int m_iDeptId;
    private ESDepts m_oESDepts;
    private ESDeptRepo m_oDeptRepo;

    public UC_DataGrid grd;

    public DeptOrderViewModel()
    {
    }

    public bool Init(int deptId)
    {
        try
        {
            m_iDeptId = deptId;
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString(51102, "部门编号"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString(51103, "部门名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            // Hidden column carrying the department id, which Ok reads back to match each row to
            // its department.
            grd.AddCol("Id", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            m_oDeptRepo = new ESDeptRepo();
            m_oDeptRepo.Connect(Global.g_connState, "", "");
            m_oESDepts = m_oDeptRepo.GetList(-1, "");
            if (m_oESDepts == null)
            {
                throw new Exception(m_oDeptRepo.ErrDescription);
            }
            int superId = 0;
            foreach (ESDept oESDept in m_oESDepts)
            {
                // superId ends up equal to deptId when a department with that id exists; otherwise
                // it stays 0 and Init returns false, so a deptId of 0 also returns false.
                if (oESDept.Id == m_iDeptId)
                {
                    superId = oESDept.Id;
                }
            }

            if (superId == 0)
            {
                return false;
            }
            foreach (ESDept oESDept in m_oESDepts)
            {
                if ((int)oESDept.SuperId == superId)
                {
                    // Appending at grd.RowCount adds each matching child as a new last row,
                    // keeping the order of the loaded list.
                    grd.SetRow(grd.RowCount, oESDept.No, oESDept.Name, oESDept.Id);
                }
            }
            if (grd.RowCount > 0)
            {
                grd.CurrentRowIndex = 0;
            }
            SetUpDownEnabled();
            return true;
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
            return false;
        }
    }

    public void SetUpDownEnabled()
    {
        // With zero or one row there is nothing to reorder, so saving is disabled as well.
        if (grd.RowCount <= 1)
        {
            DeptOrderModel.UpEnabled = false;
            DeptOrderModel.DownEnabled = false;
            DeptOrderModel.SaveEnabled = false;
            return;
        }
        DeptOrderModel.SaveEnabled = true;
        // Example: with 3 rows and the current row at index 2, Up is enabled and Down is disabled.
        DeptOrderModel.UpEnabled = grd.CurrentRowIndex > 0;
        DeptOrderModel.DownEnabled = grd.CurrentRowIndex < grd.RowCount - 1;
    }


    [RelayCommand]
    private void UpRow()
    {
        grd.UpRow();
        SetUpDownEnabled();
    }

    [RelayCommand]
    private void DownRow()
    {
        grd.DownRow();
        SetUpDownEnabled();
    }

    [RelayCommand]
    internal void Ok()
    {
        try
        {
            // All saves share this accessor and are committed together at the end; a failed save
            // throws before CommitTrans, so the commit is skipped.
            IDBAccessor oDba = DBHelper.CreateDba(Global.g_connState);
            ESDeptRepo oESDeptRepo = new ESDeptRepo();
            oESDeptRepo.Connect(Global.g_connState, "", "");
            for (int i = 0; i < grd.RowCount; i++)
            {
                // Column 3 of each row is parsed as the department id, then matched against the
                // departments loaded in Init.
                int deptId = Convert.ToInt32(grd.GetValText(i, 3));
                foreach (ESDept oESDept in m_oESDepts)
                {
                    if (oESDept.Id == deptId)
                    {
                        // Grid position becomes the order number, so the first row gets 1 and the
                        // second row gets 2.
                        oESDept.OrdNum = i + 1;
                        if (!oESDeptRepo.Save(oESDept, oDba))
                        {
                            throw new Exception(oESDeptRepo.ErrDescription);
                        }
                    }
                }
            }
            oDba.CommitTrans();
            SendWinMessageOk("");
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
