/*
 * Edits the per-sub-server subscription scopes of one sync setting through a data grid. Init must
 * run after the view assigns grd: it builds the grid columns, fills the sub-server list, and shows
 * the chosen server's scopes. The grid holds the working copy, and SaveScope writes it back into
 * the shared setting's Scopes entry for the current sub-server id. SaveScope runs when the
 * selection moves to another sub-server and on Ok, so an edit only reaches the setting at one of
 * those two points.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using DorreRen.Models;

namespace DorreRen.ViewModels
{
    public partial class SyncScopeViewModel : ViewModelBase
    {
        [ObservableProperty]
        SyncScopeModel _SyncScopeModel = new SyncScopeModel();

        public Views.UC_DataGrid grd;

        /// <summary>
        /// Shared setting object whose Scopes entries are overwritten in place by SaveScope.
        /// </summary>
        private ESSyncSetting m_oESSyncSetting;
        /// <summary>
        /// Id of the sub-server whose scopes the grid currently shows, which is also the key
        /// SaveScope writes under.
        /// </summary>
        private int m_iSubServerId;

        public string DB => m_oESSyncSetting.DB;
        public int SubServerId => m_iSubServerId; 
        public int SyncId => m_oESSyncSetting.SyncId;

        public SyncScopeViewModel()
        { 
        }

        /// <summary>
        /// Both values must be set before InitGrid and InitData, since InitData and ShowGrid read
        /// them.
        /// </summary>
        public void Init(int subServerId,ESSyncSetting setting) {

            m_iSubServerId = subServerId;
            m_oESSyncSetting = setting;

            InitGrid();
            InitData();
        }
        private void  InitGrid()
        {
            ObservableCollection<ComboBoxKeyValue> dirType = new ObservableCollection<ComboBoxKeyValue>();
            dirType.Add(new ComboBoxKeyValue((int)CESEnum_SyncDirection.Sync, ResourceControl.LoadResString("R69908", "主<->子")));
            dirType.Add(new ComboBoxKeyValue((int)CESEnum_SyncDirection.Upload, ResourceControl.LoadResString("R69909", "主->子")));
            dirType.Add(new ComboBoxKeyValue((int)CESEnum_SyncDirection.DownLoad, ResourceControl.LoadResString("R69910", "主<-子")));

            grd.ChkMultiSelect = true;
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("R69905", "模板名称"), 
                true, 0, Public.CESEnum_GridColEditStyle.eStyleGeneral, 
                Public.CESEnum_GridColDataType.eColIsString, null); 
            grd.AddCol(ResourceControl.LoadResString("R69906", "筛选条件"), 
                true, 0, Public.CESEnum_GridColEditStyle.eStylePopup, 
                Public.CESEnum_GridColDataType.eColIsString, null);
            grd.AddCol(ResourceControl.LoadResString("R69907", "同步方向"), 
                true, 0, Public.CESEnum_GridColEditStyle.eStyleDropDown, 
                Public.CESEnum_GridColDataType.eColIsString, dirType);

            // These hidden columns come after the three visible ones, so SetRow and GetValText
            // refer to the same ordered positions, with reads starting at index 1.
            grd.AddCol("SsId",false);
            grd.AddCol("SubServerId", false);
            grd.AddCol("SyncId", false);
            grd.AddCol("RtId", false);
            grd.AddCol("FilterSpec", false);
        }
        
       private void InitData()
        {
            foreach (ESSyncSubServer item in m_oESSyncSetting.SubServers)
            {
                // The item whose id matches the opening sub-server becomes the selected entry.
                SyncScopeModel.SubServerList.Add(new ComboBoxKeyValue(item.SubServerId, item.SubServerName));
                if (item.SubServerId == m_iSubServerId) {
                    SyncScopeModel.SubServerListSelected = SyncScopeModel.SubServerList[SyncScopeModel.SubServerList.Count-1];
                }
            }

            // A null scope collection means the "all" option is checked, with no per-template
            // limit.
            SyncScopeModel.AllChecked = m_oESSyncSetting.Scopes[m_iSubServerId] == null;

            ShowGrid();

        }
        private void ShowGrid() {

            // Rows are removed from the last one down, so each index stays valid while the rows
            // are removed.
            for (int i = grd.RowCount - 1; i >= 0; i--) grd.RemoveAt(i);

            ESSubscribeScopes scopes = m_oESSyncSetting.Scopes[m_iSubServerId];

            // When a server has no scopes, the grid is left empty.
            if (scopes == null) return;

            int row = 0;
            foreach (ESSubscribeScope item in scopes)
            {
                // The value order must match the column order from InitGrid, and the direction is
                // stored as its int value.
                grd.SetRow(row, new object[] {
                    item.RtName, 
                    item.FilterDesc,
                    (int)item.Direction, 
                    item.SsId,
                    item.SubServerId,
                    item.SyncId,
                    item.RtId,
                    item.FilterSpec
                });
                row ++;
            }
        }
        public void SubServerSelectionChanged() {

            // The grid still holds the old server's rows here, so they have to be saved before
            // m_iSubServerId changes, or they would be lost or stored under the new id.
            SaveScope();
            m_iSubServerId = int.Parse(SyncScopeModel.SubServerListSelected.key.ToString());
            SyncScopeModel.AllChecked = m_oESSyncSetting.Scopes[m_iSubServerId] == null;
            ShowGrid();
        }
        private void SaveScope() {
            // The entry is reset first, so "all" or an empty grid leaves it null, and otherwise it
            // is rebuilt from scratch.
            m_oESSyncSetting.Scopes[m_iSubServerId] = null;
            if (SyncScopeModel.AllChecked || grd.RowCount == 0) return;

            for (int i= 0; i< grd.RowCount; i++) {
                ESSubscribeScope scope = new ESSubscribeScope();

                scope.SubServerId = m_iSubServerId;
                scope.SyncId = m_oESSyncSetting.SyncId;
                // The read indexes line up with the columns: 1 is the name, 2 the filter
                // description, 3 the direction, 7 RtId and 8 FilterSpec.
                scope.RtId = grd.GetValText(i, 7);
                scope.RtName = grd.GetValText(i, 1);
                scope.FilterSpec = grd.GetValText(i, 8);
                scope.FilterDesc = grd.GetValText(i, 2);
                // Column 3 holds the direction as an int, so text that does not parse makes
                // int.Parse throw, and Ok catches that.
                scope.Direction = (CESEnum_SyncDirection)Enum.ToObject(typeof(CESEnum_SyncDirection), int.Parse(grd.GetValText(i, 3)));

                if (m_oESSyncSetting.Scopes[m_iSubServerId]== null)
                    m_oESSyncSetting.Scopes[m_iSubServerId] = new ESSubscribeScopes();

                // Scopes are keyed by RtId.
                m_oESSyncSetting.Scopes[m_iSubServerId].Add(scope.RtId, scope);
            }
        }
        public void PopUp(int r,int c) {
            //参数
            SendWinMessageOpenFrom(typeof(Views.frm_Exp), null);
        }
        public void PopClear(int r,int c) {
            // Clears the filter cell at the given row and column.
            grd.SetVal(r, c, "");
        }

        [RelayCommand]
        void Add()
        {
            SendWinMessageOpenFrom(typeof(Views.frm_SelTmp));
        }
        [RelayCommand]
        void Del()
        {
            bool bf = false;
            // The loop walks backwards so that removing a row does not shift rows that are not yet
            // checked.
            for (int i = grd.RowCount - 1; i >= 0; i--)
            {
                if (grd.GetRowChecked(i))
                {
                    grd.RemoveAt(i);
                    bf = true;
                }
            }

            if (!bf)
            {
                //请选择作为子订阅的模板
                ShowErrorMessage(ResourceControl.LoadResString(69911, ""));
                return;
            }
        }
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Saving first means the current sub-server's edits are in the setting before the
                // window reports Ok, and any exception is shown to the user instead.
                SaveScope();
                SendWinMessageOk("");
            }
            catch (Exception ex)
            {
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
