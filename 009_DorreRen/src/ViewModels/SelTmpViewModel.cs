/*
 * Lets the user pick templates. The tree groups every template loaded from the database by class,
 * the main grid grd lists the templates under the chosen node with check boxes, and grdSelect
 * holds the running selection with a delete icon on each row. The host must assign grd, grdSelect,
 * tv and uoSearch before calling Init, which builds the columns, loads the data and any
 * preselected rows, fills the tree and attaches the search box. The check, header-check and
 * delete-click handlers keep the two grids in step, and Ok turns grdSelect back into the RtIds and
 * RtNames strings the caller reads afterward.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using DorreRen.Public;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Views;
using MsBox.Avalonia.Enums;

namespace DorreRen.ViewModels
{
    public partial class SelTmpViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the ids passed to Init until Ok rebuilds it from grdSelect, after which the caller
        /// reads it.
        /// </summary>
        public string RtIds
        {
            get { return m_sRtIds; }
        }
        public string RtNames
        {
            get { return m_sRtNames; }
        }
        private string m_sRtIds = "";
        private string m_sRtNames = "";
        private string m_sDb;
        /// <summary>
        /// All templates from the repository; InitData, ShowTree and ShowTmp all index into this
        /// one collection.
        /// </summary>
        private cTmps m_oTmps;
        public UC_DataGrid grd;
        public UC_DataGrid grdSelect;
        public UC_TreeView tv;
        public UC_SearchBox uoSearch;

        /// <summary>
        /// Column indices of grd in AddCol order. They start at 1 because column 0 is the check
        /// column tested in Grd_CheckedChange.
        /// </summary>
        private enum CESEnum_GH
        {
            RtNo = 1,
            RtName = 2,
            RtId = 3
        }
        /// <summary>
        /// Column indices of grdSelect in AddCol order. Del is the image column whose click removes
        /// the row, and RtId is the key used for every lookup between the two grids.
        /// </summary>
        private enum CESEnum_GSel
        {
            Del = 1,
            RtNo = 2,
            RtName = 3,
            RtId = 4
        }

        public SelTmpViewModel()
        {
        }

        public void Init(string rtIds, string rtNames, string db)
        {
            m_sRtIds = rtIds;
            m_sRtNames = rtNames;
            m_sDb = db;
            // Columns must exist before InitData writes the preselected rows, and the data must be
            // loaded before ShowTree reads m_oTmps.
            InitGrid();
            InitData();
            ShowTree();
            InitForm_SearchBox();
        }

        private void InitGrid()
        {
            grd.ChkMultiSelect = true;
            grd.ClearCols();
            grd.AddCol(ResourceControl.LoadResString("R69601", "编号"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol(ResourceControl.LoadResString("R69602", "名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grd.AddCol("Id", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grdSelect.ClearCols();
            grdSelect.AddCol("", true, 0, CESEnum_GridColEditStyle.eStyleImage, CESEnum_GridColDataType.eColIsString);
            grdSelect.AddCol(ResourceControl.LoadResString("R69601", "编号"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grdSelect.AddCol(ResourceControl.LoadResString("R69602", "名称"), true, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
            grdSelect.AddCol("Id", false, 0, CESEnum_GridColEditStyle.eStyleGeneral, CESEnum_GridColDataType.eColIsString);
        }

        private void InitData()
        {
            cTmpRepo repo = new cTmpRepo();
            repo.Connect(Global.g_connState, m_sDb, "");
            m_oTmps = repo.GetAll();
            if(!string.IsNullOrEmpty(m_sRtIds))
            {
                // Each comma-separated preselected id is looked up in m_oTmps and written to row
                // i, so the selection keeps the caller's order: "12,7" puts template 12 in row 0
                // and template 7 in row 1.
                string[] sVs = m_sRtIds.Split(',');
                for(int i = 0; i < sVs.Length; i++)
                {
                    cTmp oTmp = m_oTmps.Item(sVs[i]);
                    grdSelect.SetRow(i, new object[] { new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/del.ico"))), oTmp.RtNo, oTmp.RtName, oTmp.RtId });
                }
            }
        }

        private void ShowTree()
        {
            // A_ and O_ are fixed keys that ShowTmp tests for. Class nodes use keys starting with
            // C, so they do not clash with these.
            tv.AddNode("A_", ResourceControl.LoadResString("48253", "全部"), "", "folder");
            tv.AddNode("O_", ResourceControl.LoadResString("48254", "其它"), "", "folder");
            int vCount = m_oTmps.Count;
            string sClassName;
            string sPath;
            bool isEmptyClassName = false;
            for(int i = 0; i < vCount; i++)
            {
                cTmp oTmp = m_oTmps[i];
                sClassName = oTmp.ClassFullName;
                if(string.IsNullOrEmpty(oTmp.Path))
                {
                    sPath = "";
                }
                else
                {
                    // Drops the first and last character of the stored path, so ".3.7." becomes
                    // "3.7", which AddClassToTree splits into one key per level.
                    sPath = oTmp.Path.Substring(1,oTmp.Path.Length - 2);
                }

                // Templates without a class get no tree node and are listed only under O_. The
                // flag records that O_ has content.
                if(string.IsNullOrEmpty(sClassName))
                {
                    isEmptyClassName = true;
                }
                else
                {

                    AddClassToTree(sClassName, sPath);
                }
            }
            // When every template had a class, the O_ node is removed, but only when it is found
            // as the third node.
            if(!isEmptyClassName && tv.Nodes.Count>=3&& tv.Nodes[2].Key == "O_")
                tv.Remove(tv.Nodes[2].Key);
            // Starts the user on the first node when any template exists.
            if(vCount>0&& tv.Nodes.Count >= 1)
                tv.SelectedItem = tv.Nodes[0];
        }

        /// <summary>
        /// Builds one branch per class chain. The i-th comma-separated name is labelled with the
        /// i-th path segment as key "C"+segment and placed under the previous level. For
        /// "Docs,Forms" with path "3.7", it adds C3 "Docs" at the root and C7 "Forms" under C3.
        /// Existing nodes are reused, so templates that share a prefix share branches. The path
        /// needs at least as many segments as the name has parts.
        /// </summary>
        private void AddClassToTree(string classFullName, string path)
        {
            string[] sNames = classFullName.Split(',');
            string[] sPaths = path.Split('.');
            int i;
            int vCount = sNames.Length;
            string sKey;
            string sParentKey = "";
            for (i = 0; i < vCount; i++)
            {
                sKey = "C" + sPaths[i];
                if (tv.GetNode(sKey) == null)
                {
                    tv.AddNode(sKey, sNames[i], sParentKey, "folder");
                }
                sParentKey = sKey;
            }
        }
        private void InitForm_SearchBox()
        {
            // The search box works on grd, so it always works on whatever ShowTmp last loaded.
            this.uoSearch.Grid = this.grd;
        }
        private void SearchBoxReset()
        {
            this.uoSearch.Reset();
        }

        public void TvSelectionChanged(string nodeKey)
        {
            // The search is reset before reloading, so it starts fresh for the new node's list.
            SearchBoxReset();
            // The key comes from tv.SelectedItem, not from nodeKey, and is passed as both the
            // class name and the class text.
            string sClassNameEx = tv.SelectedItem.Key;
            ShowTmp(sClassNameEx, sClassNameEx);
        }

        /// <summary>
        /// Refills grd for a node key. A_ shows all templates, O_ shows those without a class, and
        /// a C key shows those whose path holds that segment. A row is checked when its RtId is
        /// already in grdSelect, so switching nodes keeps the check marks in line with the
        /// selection.
        /// </summary>
        private void ShowTmp(string className = "", string classText = "")
        {
            grd.ClearData();
            int vCount = 0;
            {
                int vCount2 = m_oTmps.Count;
                for(int i = 0; i < vCount2; i++)
                {
                    bool isShow = false;
                    cTmp oTmp = m_oTmps[i];
                    if(className == "A_")
                    {
                        isShow = true;
                    }
                    else if(className == "O_")
                    {
                        if(string.IsNullOrEmpty(oTmp.ClassFullName))
                        {
                            isShow = true;
                        }
                    }
                    else if(InPath(className.Substring(1), oTmp.Path, classText))
                    {
                        isShow = true;
                    }
                    if(isShow)
                    {
                        vCount++;
                        grd.SetRow(grd.RowCount, false, new object[] { oTmp.RtNo,oTmp.RtName,oTmp.RtId });
                        if(grdSelect.FindRow((int)CESEnum_GSel.RtId, oTmp.RtId)!=-1)
                        {
                            grd.SetRowChecked(grd.RowCount - 1, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches when the path equals classText, equals the dotted segment, or contains it. For
        /// className "3", the path ".1.3.5." matches through ".3.", while ".13." does not, because
        /// the dots fence the segment.
        /// </summary>
        private bool InPath(string className, string path, string classText)
        {
            bool InPath = false;
            if(path == classText || path == "." + className + ".")
            {
                InPath = true;
            }

            else if(path != null && path.IndexOf("." + className + ".") >= 0)
            {
                InPath = true;
            }
            return InPath;
        }

        public void GrdSelect_CellClick(int r, int c)
        {
            // Only clicks on the delete image column act.
            if(c != (int)CESEnum_GSel.Del)
                return;

            string sId = grdSelect.GetValText(r, (int)CESEnum_GSel.RtId);
            // The same template is unchecked in grd if it is listed there now. Templates under
            // other nodes are not found and need no change.
            int lRow = grd.FindRow((int)CESEnum_GH.RtId, sId);
            if(lRow!=-1)
            {
                grd.SetRowChecked(lRow, false);
            }
            grdSelect.RemoveAt(r);

        }

        public void Grd_CheckedChange(int r, int c)
        {
            // Column 0 is the check column; changes to other cells are ignored.
            if(c != 0)
                return;
            // Checking appends the row to grdSelect without looking for an existing entry.
            // Unchecking removes the first row with the same RtId.
            if(grd.GetValBool(r, c))
            {
                grdSelect.SetRow(grdSelect.RowCount, new object[] { new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/del.ico"))), grd.GetValText(r, (int)CESEnum_GH.RtNo), grd.GetValText(r, (int)CESEnum_GH.RtName), grd.GetValText(r, (int)CESEnum_GH.RtId) });
            }
            else
            {
                int vRow = grdSelect.FindRow((int)CESEnum_GSel.RtId, grd.GetValText(r, (int)CESEnum_GH.RtId));
                if(vRow!=-1)
                {
                    grdSelect.RemoveAt(vRow);
                }
            }
        }

        public void Grd_HeaderCheckedChange(int c, bool isChecked)
        {
            int vRow;
            // Applies the header state to every row now in grd. Unlike the single-row handler, it
            // skips ids already in grdSelect, so checking all never duplicates them.
            for(int i = 0; i < grd.RowCount; i++)
            {
                if(isChecked)
                {
                    vRow = grdSelect.FindRow((int)CESEnum_GSel.RtId, grd.GetValText(i, (int)CESEnum_GH.RtId));
                    if(vRow == -1)
                    {
                        grdSelect.SetRow(grdSelect.RowCount, new object[] { new Bitmap(AssetLoader.Open(new Uri("avares://DorreRen20/Assets/del.ico"))), grd.GetValText(i, (int)CESEnum_GH.RtNo), grd.GetValText(i, (int)CESEnum_GH.RtName), grd.GetValText(i, (int)CESEnum_GH.RtId) });
                    }
                }
                else
                {
                    vRow = grdSelect.FindRow((int)CESEnum_GSel.RtId, grd.GetValText(i, (int)CESEnum_GH.RtId));
                    if(vRow != -1)
                    {
                        grdSelect.RemoveAt(vRow);
                    }
                }
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Both strings are rebuilt from grdSelect in row order through
                // Pubfunc.f_appItemToList, so the ids and names stay parallel.
                m_sRtIds = "";
                m_sRtNames = "";
                for (int i = 0; i < grdSelect.RowCount; i++)
                {
                    Pubfunc.f_appItemToList(grdSelect.GetValText(i, (int)CESEnum_GSel.RtId), ref this.m_sRtIds);
                    Pubfunc.f_appItemToList(grdSelect.GetValText(i, (int)CESEnum_GSel.RtName), ref this.m_sRtNames);
                }
                // With nothing selected, the dialog stays open and RtIds and RtNames are left
                // empty.
                if (string.IsNullOrEmpty(m_sRtIds))
                    return;
                SendWinMessageOk();
            }
            catch(Exception e)
            {
                // Any failure while reading the grid is shown to the user, and the dialog stays
                // open.
                ShowErrorMessage(e.Message, "", ButtonEnum.Ok, Icon.Error);
            }
        }
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

       

    }
}
