/*
 * Shows all departments in a tree for choosing one or several, then returns the choice as a single
 * delimited string. Init builds the tree from the full list kept in m_oDepts and checks the
 * departments whose ids appear in the comma-separated Ids. Ok reads either the checked nodes or
 * the selected node. It looks each one up again in m_oDepts by node key and writes the result to
 * Depts before closing.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using DorreRen.Models;

namespace DorreRen.ViewModels;

public partial class DeptSelViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _ShowSync;

    [ObservableProperty]
    private bool _Sync;

    public string Ids = "";
    public string Depts = "";
    private ESDepts m_oDepts;

    public UC_TreeView tvDept;

    public void Init()
    {
        try
        {
            bool bExits = false;
            ESDeptRepo oRepo = new ESDeptRepo();
            oRepo.Connect(Global.g_connState, "", "");
            m_oDepts = oRepo.GetList(-1, "");
            foreach (ESDept oESDept in m_oDepts)
            {
                bExits = false;
                // A department is nested only when its parent's node already exists; a root
                // department, or one listed before its parent, becomes a top-level node.
                if (oESDept.SuperNo == "")
                {
                    bExits = false;
                }
                else
                {
                    bExits = tvDept.GetNode(oESDept.SuperNo) != null;
                }
                if (!bExits)
                {
                    tvDept.AddNode(oESDept.No, oESDept.Name);
                }
                else
                {
                    tvDept.AddNode(oESDept.No, oESDept.Name, oESDept.SuperNo);
                }
                if (Pubfunc.f_itemExists(oESDept.Id.ToString(), Ids, ","))
                {
                    // Nodes are keyed by department number, while Ids holds department ids, so the
                    // id is tested and the node is then fetched by number.
                    tvDept.GetNode(oESDept.No).Checked = true;
                }
            }
            if (tvDept.Nodes.Count > 0)
            {
                tvDept.Expand(tvDept.Nodes[0].Key);
            }
            // In single-select mode the first top-level node is preselected, so Ok has a selection
            // to read.
            if (tvDept.SelectedItem == null && tvDept.MultiSelect == false && tvDept.Nodes.Count > 0)
            {
                tvDept.SelectedItem = tvDept.Nodes[0];
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
        }
    }

    [RelayCommand]
    internal void Ok()
    {
        try
        {
            string ids = "";
            string nos = "";
            string fullNames = "";
            string names = "";
            string paths = "";
            if (tvDept.MultiSelect)
            {
                // Checked node keys come back joined by '|'; with none checked, Ok returns without
                // closing the dialog.
                string keys = tvDept.GetCheckedNodes();
                if (string.IsNullOrEmpty(keys))
                {
                    return;
                }
                string[] arrKey = keys.Split('|');
                for (int i = 0; i < arrKey.Length; i++)
                {
                    TreeNode oNode = tvDept.GetNode(arrKey[i]);
                    ESDept tDept = m_oDepts.Item(oNode.Key);
                    Pubfunc.f_appItemToList(tDept.Id.ToString(), ref ids, ",");
                    Pubfunc.f_appItemToList(tDept.No, ref nos, ",");
                    Pubfunc.f_appItemToList(oNode.NodeName, ref names, ",");
                    Pubfunc.f_appItemToList(tDept.FullName, ref fullNames, ",");
                    Pubfunc.f_appItemToList(tDept.Path, ref paths, ",");
                }
            }
            else
            {
                TreeNode oNode = tvDept.SelectedItem;
                if (oNode == null)
                {
                    return;
                }
                ESDept oESDept = m_oDepts.Item(oNode.Key);
                ids = oESDept.Id.ToString();
                nos = oESDept.No;
                // The name comes from the tree node, while the other fields come from the
                // department record.
                names = oNode.NodeName;
                fullNames = oESDept.FullName;
                paths = oESDept.Path;
            }
            // Fields are separated by '|' and the values inside each field by ','; for example,
            // departments with ids 3 and 5 give a first field of "3,5".
            Depts = ids + "|" + names + "|" + fullNames + "|" + nos + "|" + paths;
        }
        catch (Exception ex)
        {
            ShowErrorMessage(ex.Message);
            return;
        }
        SendWinMessageOk("");
    }

    [RelayCommand]
    internal void Cancel()
    {
        SendWinMessageCancel();
    }
}
