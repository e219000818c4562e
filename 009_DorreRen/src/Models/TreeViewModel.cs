/*
 * Holds the root nodes of a tree and flags for checking descendants and for showing that option.
 * MultiSelect is a plain field without change notification.
 */
using Avalonia.Media.Imaging;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Dynamic;

namespace DorreRen.Models
{
    /// <summary>
    /// 專門用來建立樹狀的物件
    /// </summary>
    public partial class TreeViewModel : BaseModel
    {

        [ObservableProperty]
        ObservableCollection<TreeNode> _Nodes = new ObservableCollection<TreeNode>();
        [ObservableProperty]
        bool _CheckDescendant;
        [ObservableProperty]
        bool _ShowCheckDescendant;
        public bool MultiSelect;
        public TreeViewModel()
        {
        }
    }
}
