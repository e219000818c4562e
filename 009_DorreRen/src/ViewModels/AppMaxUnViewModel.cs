/*
 * Loads every application record into a three-column grid (id, name, integer concurrency limit)
 * and writes the edited limits back through the application repository. Init needs grd set first.
 * It also creates the repository and application list that Ok later reads and updates by row
 * index, so Init must run before Ok. Repository failures are reported through ErrNumber or a false
 * result plus ErrDescription and shown with ShowErrorMessage. Success and cancel are signalled to
 * the hosting window by message.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using DorreRen.Public;
using DorreRen.Messenger;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using NPOI.OpenXmlFormats.Spreadsheet;

namespace DorreRen.ViewModels
{
    public partial class AppMaxUnViewModel : ViewModelBase
    {
        /// <summary>
        /// Created in Init and reused by Ok, so both calls work against the same connection and the
        /// same list.
        /// </summary>
        ESApplicationRepo? m_oEsAppRepo;
        cESApplications? m_oESApps;
        public Views.UC_DataGrid? grd;

        public AppMaxUnViewModel() : base()
        {
        }

        public void Init()
        {
            grd.ClearCols();
            // Column order here sets the positions Ok reads back with GetValInt.
            grd.AddCol("AppId", false, 0,
                    Public.CESEnum_GridColEditStyle.eStyleGeneral,
                    Public.CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString(45802,"应用名"), true, 0,
                    Public.CESEnum_GridColEditStyle.eStyleGeneral,
                    Public.CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString(45803, "最大并发数"), true, 0,
                    Public.CESEnum_GridColEditStyle.eStyleText,
                    Public.CESEnum_GridColDataType.eColIsInt);

            m_oEsAppRepo = new ESApplicationRepo();
            m_oEsAppRepo.Connect(Global.g_connState, "", "");

            m_oESApps = m_oEsAppRepo.GetAll();
            // GetAll signals failure through ErrNumber rather than an exception, so the list is
            // not used until this is checked.
            if ((m_oEsAppRepo.ErrNumber) != 0)
            {
                ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                return;
            }

            if (m_oESApps.Count == 0)
                return;

            for (int i = 0; i < m_oESApps.Count; i++)
            {
                // Rows are written in list order, so grid row i matches m_oESApps[i], which Ok
                // relies on when updating by index.
                grd.SetRow(i, new object[]{
                    m_oESApps[i].AppId,
                    m_oESApps[i].AppName,
                    m_oESApps[i].MaxUn});
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                for (int i = 0; i < grd.RowCount; i++)
                {
                    string strValue = grd.GetValInt(i, 3).ToString();
                    // The first non-numeric row stops the loop before anything is saved, though
                    // earlier rows are already changed in memory.
                    if (!Global.IsNumeric(strValue))
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(45804, "最大并发数必须是大于等于零的数字"));
                        return;
                    }
                    m_oESApps[i].AppId = grd.GetValInt(i, 1);
                    m_oESApps[i].MaxUn = int.Parse(strValue);
                }

                // All rows are sent in a single repository call.
                if (!(m_oEsAppRepo.SetAppMaxUn(m_oESApps)))
                {
                    ShowErrorMessage(m_oEsAppRepo.ErrDescription);
                    return;
                }

                SendWinMessageOk("");
            }
            catch (System.Exception ex)
            {
                // Any exception is only shown, and the window stays open.
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        void Cancel()
        {
            SendWinMessageCancel();
        }
    }
}
