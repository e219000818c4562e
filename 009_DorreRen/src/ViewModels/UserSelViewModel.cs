/*
 * Loads the departments under a root department into a tree and their users into a multi-select
 * grid, then tracks which users are checked. The checked users live in m_sSelUsers as
 * comma-separated entries whose fields are joined by '|'; GetValues rebuilds UserIds, UserNames
 * and the bound UsersText from the first two fields of each entry. The view must assign grd and
 * tvDept before calling Init, because InitData fills both at once. Selecting a tree node filters
 * the grid by path prefix and re-checks rows already selected, and grid check events add or remove
 * entries before refreshing the values. Ok closes with a positive result only when at least one
 * name is selected.
 */
using Avalonia.Controls;
using GaldeNix;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia.Enums;
using System;
using System.Data;

namespace DorreRen.ViewModels
{
    public partial class UserSelViewModel : ViewModelBase
    {
        private string? m_sDb;
        private string? m_sRootDeptId;
        private string? m_sUserIds;
        private string? m_sUserNames;
        /// <summary>
        /// Entries are joined by commas and each entry's fields by '|'; only the first two fields
        /// are read back in GetValues, the rest travel with the entry.
        /// </summary>
        private string m_sSelUsers = "";

        /// <summary>
        /// Kept equal to m_sUserNames after every GetValues run.
        /// </summary>
        [ObservableProperty]
        private string _UsersText;

        /// <summary>
        /// Both controls are assigned from outside and are dereferenced in InitData, so they must
        /// be set before Init.
        /// </summary>
        public UC_DataGrid grd;
        public UC_TreeView tvDept;

        public string? UserIds
        {
            get { return m_sUserIds; }
        }

        public string? UserNames
        {
            get { return m_sUserNames; }
        }

        public UserSelViewModel()
        {

        }

        /// <summary>
        /// selUserIds is provisional: GetUserInfos replaces it with only those ids that match a
        /// loaded user row.
        /// </summary>
        public void Init(string? db, string rootDeptId, string? selUserIds)
        {
            m_sDb = db;
            m_sRootDeptId = rootDeptId;
            m_sUserIds = selUserIds;
            InitData();
        }

        private void InitData()
        {
            var depts = new ESDeptRepo();
            depts.Connect(Global.g_connState, m_sDb);
            var lstDepts = depts.GetList(m_sRootDeptId);
            foreach (var dept in lstDepts)
            {
                // A department becomes a top-level node when it has no superior (SuperId 0) or
                // when its own id passes f_itemExists against the root id string with a ','
                // delimiter; otherwise it is placed under the node keyed by its superior's Path.
                if (dept.SuperId == 0 || Pubfunc.f_itemExists(dept.Id.ToString(), m_sRootDeptId, ","))
                    tvDept.AddNode(dept.Path, dept.Name, "");
                else
                    tvDept.AddNode(dept.Path, dept.Name, lstDepts.Item(dept.SuperNo).Path);
            }

            var userRepo = new ESUserRepo();
            userRepo.Connect(Global.g_connState, m_sDb);
            var rs = userRepo.GetUserLists(0, m_sRootDeptId);
            // A null recordset means the query failed; the tree is already filled but the grid is
            // left without data.
            if (rs == null)
            {
                ShowErrorMessage(userRepo.ErrDescription);
                return;
            }

            // Runs before TransRs, and rewinds the recordset when done, so the conversion starts
            // from the first row.
            GetUserInfos(rs);
            grd.ChkMultiSelect = true;
            DataTable? dt = TransData.TransRs(rs);
            grd.SetDataSource(dt, "4,5,6,7");
            // Selects the first tree node so the grid opens on that department.
            if (tvDept.Nodes.Count > 0)
                tvDept.SelectedItem = tvDept.Nodes[0];
        }

        private void GetUserInfos(IESRecordset rs)
        {
            // With no preselected ids, GetValues is skipped here and UsersText stays unset until
            // the first check event.
            if (String.IsNullOrEmpty(m_sUserIds))
                return;

            m_sSelUsers = "";
            string? sName, sDeptName, sAccount, sUserDispName, sPath;
            String[] lItems = m_sUserIds.Split(',');
            for (int i = 0; i < rs.rowCount; i++)
            {
                for (int j = 0; j < lItems.Length; j++)
                {
                    // Each row is matched against every requested id through field 3; for
                    // m_sUserIds "7,9" only rows whose field 3 is "7" or "9" produce entries.
                    if (rs.fields[3]!.ToString() == lItems[j])
                    {
                        sUserDispName = rs.fields[3]!.ToString(); ;
                        sName = rs.fields[0]!.ToString();
                        sDeptName = rs.fields[2]!.ToString();
                        sAccount = rs.fields[1]!.ToString();
                        sPath = rs.fields[4]!.ToString();
                        Pubfunc.f_appItemToList(sUserDispName + "|" + sName + "|" + sDeptName + "|" + sAccount + "|" + sPath, ref m_sSelUsers);
                    }
                }
                rs.MoveNext();
            }
            rs.MoveFirst();
            // Rebuilds ids and names from the matched entries, so requested ids with no matching
            // row drop out.
            GetValues();
        }

        private void GetValues()
        {
            // Both strings are reset to "" (never left null) and then rebuilt from scratch.
            m_sUserNames = "";
            m_sUserIds = "";
            if (m_sSelUsers != "")
            {
                String[] lItems = m_sSelUsers.Split(',');
                String[] v;
                for (int i = 0; i < lItems.Length; i++)
                {
                    v = lItems[i].Split('|');
                    Pubfunc.f_appItemToList(v[0], ref m_sUserIds);
                    Pubfunc.f_appItemToList(v[1], ref m_sUserNames);
                }
            }
            UsersText = m_sUserNames;
        }

        public void TvSelectionChanged(string nodeKey)
        {
            // Shows only rows whose path starts with the node key; single quotes are doubled so a
            // key like 01'A becomes path like '01''A%' and stays inside the literal.
            grd.SetFilter("path like '" + nodeKey.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(m_sUserIds))
            {
                var lItems = m_sUserIds.Split(',');
                int iRow;
                for (int i = 0; i < lItems.Length; i++)
                {
                    // Filtering can hide and redisplay rows, so each selected id is looked up in
                    // column 4 and its row re-checked.
                    iRow = grd.FindRow(4, lItems[i]);
                    if (iRow >= 0)
                        grd.SetRowChecked(iRow, true);
                }
            }
        }

        public void Grd_CheckedChange(int r, int c)
        {
            // Only the checkbox column (0) with a valid row is handled.
            if (c != 0)
                return;

            if (r < 0)
                return;

            string sAccount, sUserName, sItem, sDeptName, sPath;
            sAccount = grd.GetValText(r, 4);
            sUserName = grd.GetValText(r, 1);
            sItem = grd.GetValText(r, 3);
            sDeptName = grd.GetValText(r, 2);
            sPath = grd.GetValText(r, 5);
            // Entry layout is account|col1|col3|dept|path, so GetValues takes the column 4 account
            // as id and column 1 as name.
            sItem = sAccount + "|" + sUserName + "|" + sItem + "|" + sDeptName + "|" + sPath;
            if (grd.GetRowChecked(r))
            {
                // Wrapping the list in commas and searching ",account|" matches only whole first
                // fields, so account "bob" is not found inside an entry starting with "abob|".
                if (("," + m_sSelUsers + ",").IndexOf("," + sAccount + "|") == -1)
                    Pubfunc.f_appItemToList(sItem, ref m_sSelUsers);
            }
            else
            {
                if (String.IsNullOrEmpty(m_sSelUsers))
                    return;
                if (("," + m_sSelUsers + ",").IndexOf("," + sAccount + "|") > -1)
                    Pubfunc.f_removeItemFromList(sItem, ref m_sSelUsers);
            }
            GetValues();
        }

        public void Grd_HeaderCheckedChange(int c, bool isChecked)
        {
            // Applies the header state to each of the grid's rows, then refreshes once after the
            // loop.
            if (c < 0 || grd.RowCount == 0)
                return;

            string sAccount, sUserName, sItem, sDeptName, sPath;
            for (int r = 0; r < grd.RowCount; r++)
            {
                sAccount = grd.GetValText(r, 4);
                sUserName = grd.GetValText(r, 1);
                sItem = grd.GetValText(r, 3);
                sDeptName = grd.GetValText(r, 2);
                sPath = grd.GetValText(r, 5);
                sItem = sAccount + "|" + sUserName + "|" + sItem + "|" + sDeptName + "|" + sPath;

                if (isChecked)
                {
                    if (("," + m_sSelUsers + ",").IndexOf("," + sAccount + "|") == -1)
                        Pubfunc.f_appItemToList(sItem, ref m_sSelUsers);
                }
                else
                {
                    if (!String.IsNullOrEmpty(m_sSelUsers) && ("," + m_sSelUsers + ",").IndexOf("," + sAccount + "|") > -1)
                        Pubfunc.f_removeItemFromList(sItem, ref m_sSelUsers);
                }
            }
            GetValues();
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // With no selected names, Ok behaves the same as Cancel.
                if (!String.IsNullOrEmpty(UsersText))
                    SendWinMessageOk();
                else
                    SendWinMessageCancel();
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
