/*
 * Holds one tree node: its key and Fkey, display name, bitmap, check state, checkbox visibility
 * and an observable list of child nodes. The ObservableProperty attributes generate notifying
 * properties from the underscore fields.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot.Series;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace DorreRen.Models
{
    /// <summary>
    /// TreeNode
    /// </summary>
    public partial class TreeNode : BaseModel
    {
        public const string cstNodeLoading = "...";
        [ObservableProperty]
        public string _Key;
        [ObservableProperty]
        public string _Fkey;
        [ObservableProperty]
        public string _NodeName;
        [ObservableProperty]
        public Avalonia.Media.Imaging.Bitmap _Source;
        [ObservableProperty]
        public bool _Checked;
        [ObservableProperty]
        public bool _ShowCheckbox;
        /// <summary>
        /// Starts empty rather than null, so FirstNode can read Count without a null check.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<TreeNode> _Children = new ObservableCollection<TreeNode>();
        /// <summary>
        /// Returns the first child, or null when the node has no children.
        /// </summary>
        public TreeNode FirstNode {
            get {
                if (Children.Count > 0) return Children[0];
                return null;
            }
        }
    }
}
