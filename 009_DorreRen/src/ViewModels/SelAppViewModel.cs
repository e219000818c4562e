/*
 * A multi-select picker of application systems. Init receives the current comma-separated id and
 * name lists, fills the grid from ESApplicationRepo, and checks the rows whose id appears in the
 * incoming id list. Ok rebuilds both lists from the checked rows, and the caller reads them back
 * through AppIds and AppNames. The grd field must be assigned before Init, because filling the
 * grid and checking rows both go through it.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Intrinsics.Arm;
using System.Security.Policy;
using System.Security.Principal;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using NPOI.SS.Formula.Functions;
using OxyPlot;
using static System.Net.Mime.MediaTypeNames;
using Button = Avalonia.Controls.Button;

namespace DorreRen.ViewModels
{
    public partial class SelAppViewModel : ViewModelBase
    {
        private ESApplicationRepo m_oESApplicationRepo;
        private string m_sAppIds;

        public string AppIds
        {
            get { return m_sAppIds; }
        }
        private string m_sAppNames;

        public string AppNames
        {
            get { return m_sAppNames; }
        }
        /// <summary>
        /// The grid is set from outside. Init and Ok both read it.
        /// </summary>
        public DorreRen.Views.UC_DataGrid grd;

        public SelAppViewModel()
        {

        }

        public void Init(string appIds,string appNames)
        {
            m_sAppIds= appIds;
            m_sAppNames = appNames;
            m_oESApplicationRepo = new ESApplicationRepo();
            m_oESApplicationRepo.Connect(DorreRen.Public.Global.g_connState, "", "");
            InitGrd();
            InitChkBKPlan();
        }

        private void InitGrd()
        {
            grd.ClearCols();
            // Column 1 is the visible application name and column 2 is the hidden id, which is why
            // later calls read ids from column 2 and names from column 1.
            grd.AddCol(ResourceControl.LoadResString(52605, "应用系统名称:"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("id", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.ChkMultiSelect = true;
            cESApplications apps = m_oESApplicationRepo.GetAll();
            // On a load error the message is shown and the grid keeps its columns with no rows.
            if (m_oESApplicationRepo.ErrNumber != 0)
            {
                ShowErrorMessage(m_oESApplicationRepo.ErrDescription);
                return;
            }
            for (int i = 0; i < apps.Count; i++)
            {
                // Passing RowCount as the row index appends each application after the last row.
                grd.SetRow(grd.RowCount, new object[] { apps[i].AppName, apps[i].AppId });
            }
        }

        private void InitChkBKPlan()
        {            
            for (int i = 0; i < grd.RowCount; i++)
            {                
                // A row starts checked when its id appears in the incoming comma-separated id
                // list.
                if (Pubfunc.f_itemExists(grd.GetValText(i, 2), m_sAppIds, ","))
                {
                    grd.SetRowChecked(i, true);
                }
            }
        }

        [RelayCommand]
        internal void Ok()
        {

            try
            {
                // With no rows, the dialog closes with the incoming ids and names unchanged.
                if (grd.RowCount==0)
                {
                    SendWinMessageOk();
                    return;
                }
                // Both lists are rebuilt from scratch. Ids and names are appended together in grid
                // order, so the positions in the two lists match, and if no row is checked both
                // lists end up as "".
                m_sAppIds = "";
                m_sAppNames = "";
                for (int i = 0; i < grd.RowCount; i++)
                {
                    if (grd.GetRowChecked(i))
                    {
                        Pubfunc.f_appItemToList(grd.GetValText(i, 2), ref m_sAppIds, ",", false);
                        Pubfunc.f_appItemToList(grd.GetValText(i, 1), ref m_sAppNames, ",", false);
                    }
                }
                SendWinMessageOk();
            }
            catch (Exception err)
            {
                ShowErrorMessage(err.Message);
            }            
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
    }

}
