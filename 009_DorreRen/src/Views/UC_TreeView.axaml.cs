/*
 * A user control that wraps an inner Avalonia TreeView named tv and creates its own
 * TreeViewViewModel as DataContext. Node operations such as add, get, remove, clear and listing
 * checked nodes are forwarded to that view model. Selection, tap, double-tap and checkbox events
 * from the inner tree are handled here and either passed to the view model or re-raised as this
 * control's own bubbling routed events. Expand and the item lookup work only on realized
 * containers, so an item that has not been generated cannot be found or expanded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using DorreRen.Models;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class UC_TreeView : UserControl
    {
        /// <summary>
        /// These three events bubble, so a parent can handle them without a reference to this
        /// control.
        /// </summary>
        public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
            RoutedEvent.Register<UC_TreeView, SelectionChangedEventArgs>(nameof(SelectionChangedEvent), RoutingStrategies.Bubble);
        public static readonly RoutedEvent<ExpandedEventArgs> ExpandedEvent = 
            RoutedEvent.Register<UC_TreeView, ExpandedEventArgs>(nameof(ExpandedEvent), RoutingStrategies.Bubble);
        public static readonly RoutedEvent<TappedEventArgs> DoubleTappedEvent =
            RoutedEvent.Register<UC_TreeView, TappedEventArgs>(nameof(DoubleTappedEvent), RoutingStrategies.Bubble);

        public UC_TreeView()
        {
            InitializeComponent();

            // Every member below casts DataContext to TreeViewViewModel, so assigning a different
            // DataContext type makes them throw InvalidCastException.
            DataContext = new TreeViewViewModel();

            Loaded += (s, e) =>
            {
            };
        }

        public bool MultiSelect
        {
            get => ((TreeViewViewModel)DataContext!).TreeViewModel.MultiSelect;
            set => ((TreeViewViewModel)DataContext!).TreeViewModel.MultiSelect = value;
        }
        /// <summary>
        /// Write-only: the value goes straight to the view model and cannot be read back here.
        /// </summary>
        public bool ShowCheckDescendant
        {
            set => ((TreeViewViewModel)DataContext!).TreeViewModel.ShowCheckDescendant = value;
        }
        public bool CheckDescendant
        {
            set => ((TreeViewViewModel)DataContext!).TreeViewModel.CheckDescendant = value;
        }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes items is dropped, so neither the view model nor listeners
            // hear about deselections; with several added items, only the first reaches the view
            // model.
            if (e.AddedItems.Count == 0 ) return;

            ((TreeViewViewModel)DataContext!).OnSelectionChanged((TreeNode)e.AddedItems[0]!);

            // Re-raised with the same removed and added lists, but under this control's own event
            // so it bubbles from here.
            this.RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
        }
        private void OnTapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // Any exception, for example when Source is not a Control, is swallowed and the tap is
            // ignored.
            try
            {
                var data = ((Control)e.Source).DataContext;
                // This compares the simple type name as a string rather than the type itself.
                if( data != null && data.GetType().Name== "TreeNode")
                {
                    string key = ((TreeNode)data).Key;

                    Avalonia.Controls.TreeViewItem treeViewItem = null;
                    // The search climbs the Parent chain to the nearest ancestor whose exact type
                    // is TreeViewItem; a subclass does not match because GetType is compared with
                    // ==.
                    var p = ((Control)e.Source).Parent;
                    while( p != null)
                    {
                        if( p.GetType()== typeof(TreeViewItem))
                        {
                            treeViewItem = (TreeViewItem)p;
                            break;
                        }
                        p = p.Parent;
                    }
                    if (treeViewItem == null) return;

                    // ExpandedEvent fires only when the item's IsExpanded is true at the moment
                    // the tap is handled, and it carries the node's key.
                    if( treeViewItem.IsExpanded)
                    {
                        RaiseEvent(new ExpandedEventArgs(ExpandedEvent, key));
                    }
                }
            }
            catch(Exception e2)
            {

            }
        }
        private void OnDoubleTapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // The original tap arguments are not forwarded, so handlers receive no pointer
            // information.
            this.RaiseEvent(new Avalonia.Input.TappedEventArgs(DoubleTappedEvent, null));
        }
        /// <summary>
        /// The checkbox's Name identifies the node to the view model, and the nullable IsChecked is
        /// passed unchanged.
        /// </summary>
        private void OnItemCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((TreeViewViewModel)DataContext!).OnItemCheckedChanged(((CheckBox)sender).Name, ((CheckBox)sender).IsChecked);
        }
        public ObservableCollection<TreeNode> Nodes => ((TreeViewViewModel)DataContext!).Nodes;
        public TreeNode SelectedItem
        {
            // When nothing is selected, this returns null despite the null-forgiving operator.
            get => (TreeNode)tv.SelectedItem!;
            set => tv.SelectedItem = value;
        }
        public string GetCheckedNodes(string split= "|")
        {
            return ((TreeViewViewModel)DataContext!).GetCheckedNodes(split);
        }
        public TreeNode GetNode(string key)
        {
            return ((TreeViewViewModel)DataContext!).GetNode(key);
        }
        public TreeNode AddNode(string key, string text, string fkey = "", string source = "")
        {
            // The fifth argument is always false when a node is added through this control.
            return ((TreeViewViewModel)DataContext!).AddNode(key, text, fkey, source, false);
        }
        public void Remove(string key)
        {
            ((TreeViewViewModel)DataContext!).Remove(key);
        }
        public void RemoveChild(string key)
        {
            ((TreeViewViewModel)DataContext!).RemoveChild(key);
        }
        public void Expand(string key)
        {
            // Returns without any effect when the key belongs to an item that has not been
            // realized.
            TreeViewItem? treeViewItem = _GetTreeViewItem(key);
            if (treeViewItem == null) return;

            treeViewItem.IsExpanded = true;

            // The loop then walks up through TreeViewItem ancestors and expands each one so the
            // target becomes visible; it stops at the first parent that is not a TreeViewItem.
            if (treeViewItem.Parent != null && treeViewItem.Parent is TreeViewItem)
            {
                TreeViewItem t = (TreeViewItem)treeViewItem.Parent!;
                while (t != null)
                {
                    if (t.IsExpanded==false)
                    {
                        t.IsExpanded = true;
                    }
                    if (t.Parent != null && t.Parent is TreeViewItem)
                    {
                        t = (TreeViewItem)t.Parent!;
                    }
                    else
                    {
                        t = null!;
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search: each container's Header key is checked, and a non-matching
        /// container's children are searched before its next sibling, so the first match in that
        /// order is returned, or null if none matches.
        /// </summary>
        TreeViewItem? _GetTreeViewItem(string key)
        {
            TreeViewItem? item = null!;
            foreach (var oCV in tv.GetRealizedContainers())
            {
                var tvi = oCV as TreeViewItem;
                if( tvi  != null)
                {
                    if( key== ((TreeNode)tvi.Header!).Key)
                    {
                        item = tvi;
                        break;
                    }
                    else
                    {
                        item = _GetTreeViewItem(tvi, key);
                        if (item != null) break;
                    }
                }
            }
            return item;
        }
        TreeViewItem? _GetTreeViewItem(TreeViewItem parent, string key)
        {
            TreeViewItem? item = null!;
            foreach (var oCV in parent.GetRealizedContainers())
            {
                var tvi = oCV as TreeViewItem;
                if (tvi != null)
                {
                    if (key == ((TreeNode)tvi.Header!).Key)
                    {
                        item = tvi;
                        break;
                    }
                    else
                    {
                        item = _GetTreeViewItem(tvi, key);
                        if (item != null) break;
                    }
                }
            }
            return item;
        }
        public void Clear()
        {
            ((TreeViewViewModel)DataContext!).Clear();
        }
    }
}
