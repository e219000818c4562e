/*
 * Builds and edits a checkable tree whose root collection is TreeViewModel.Nodes, with m_hNode
 * indexing nodes at every depth by key. AddNode finds the parent collection from fkey, falling
 * back to the root, creates the node and records its key. Remove detaches a node and drops the
 * keys of its whole subtree, while RemoveChild keeps the node but empties and unindexes everything
 * below it. OnItemCheckedChanged sets a node's check and, when CheckDescendant is on, copies it
 * down to all descendants. GetCheckedNodes reads the flags back as a key string.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DorreRen.ViewModels
{
    public partial class TreeViewViewModel : ViewModelBase
    {
        /// <summary>
        /// Index of all added nodes, nested or not. With a duplicate key the newer node replaces
        /// the older one here, but the older node stays in its collection.
        /// </summary>
        Dictionary<string, TreeNode> m_hNode = new Dictionary<string, TreeNode>();
        [ObservableProperty]
        TreeViewModel _TreeViewModel = new TreeViewModel();
        public TreeViewViewModel()
        {
        }
        public ObservableCollection<TreeNode> Nodes { get => TreeViewModel.Nodes; }
        /// <summary>
        /// Passes each checked key, with val and split, to Pubfunc.f_appItemToList, which builds
        /// the result through the ref parameter. Returns "" when nothing is checked, and the order
        /// follows the dictionary enumeration.
        /// </summary>
        public string GetCheckedNodes(string split="|")
        {
            string val = "";
            foreach (var key in m_hNode.Keys)
            {
                if(m_hNode[key].Checked)
                {
                    Pubfunc.f_appItemToList(key, ref val, split);
                }
            }
            return val;
        }
        public TreeNode GetNode(string key)
        {
            if (!this.m_hNode.ContainsKey(key))
            {
                return null;
            }
            return this.m_hNode[key];
        }
        /// <summary>
        /// An empty or unknown fkey yields the root collection, so a child added before its parent
        /// lands at the root.
        /// </summary>
        private ObservableCollection<TreeNode> GetParentNodes(string fkey)
        {
            TreeNode parentNode = null;
            if (!string.IsNullOrEmpty(fkey) && this.m_hNode.ContainsKey(fkey))
            {
                parentNode = this.m_hNode[fkey];
            }
            return parentNode == null ? this.TreeViewModel.Nodes : parentNode.Children;
        }
        public TreeNode AddNode(string key, string text, string fkey="", string source="", bool isChecked = false)
        {
            var parentNodes = this.GetParentNodes(fkey);
            return this.AddNode(key, text, fkey, parentNodes, source, isChecked);
        }
        /// <summary>
        /// The icon is loaded from Assets/{source}.ico only when source is given. ShowCheckbox is
        /// copied from MultiSelect at creation, so later changes to MultiSelect do not reach
        /// existing nodes here.
        /// </summary>
        private TreeNode AddNode(string key, string text, string fkey, ObservableCollection<TreeNode> parentNodes, string source ="", bool isChecked = false)
        {
            Bitmap bmp = null;
            if (!string.IsNullOrEmpty(source))
            {
                bmp = new Bitmap(global::Avalonia.Platform.AssetLoader.Open(new Uri($"avares://DorreRen20/Assets/{source}.ico")));
            }
            var newNode = new TreeNode()
            {
                Key = key,
                Fkey = fkey,
                NodeName = text,
                Source = bmp,
                Checked = isChecked,
                ShowCheckbox = this.TreeViewModel.MultiSelect
            };
            parentNodes.Add(newNode);
            // Overwrites any earlier entry for the same key instead of throwing as Add would.
            if (this.m_hNode.ContainsKey(key))
            {
                this.m_hNode[key] = newNode;
            }
            else
            {
                this.m_hNode.Add(key, newNode);
            }
            return newNode;
        }
        public void Remove(string key)
        {
            var _node = this.GetNode(key);
            if (_node != null)
            {
                // An empty or unregistered Fkey counts as a root here, matching where AddNode
                // placed the node.
                if (string.IsNullOrEmpty(_node.Fkey) || this.GetNode(_node.Fkey) == null)
                {
                    this.TreeViewModel.Nodes.Remove(_node);
                }
                else
                {
                    this.GetNode(_node.Fkey).Children.Remove(_node);
                }
                // Runs after detaching, so the subtree leaves both the visible tree and the index.
                this.RemoveKey(_node);
            }
        }
        /// <summary>
        /// Drops the key of the node and, recursively, of every descendant; the Children
        /// collections are left as they are.
        /// </summary>
        private void RemoveKey(TreeNode node)
        {
            m_hNode.Remove(node.Key);
            if (node.Children.Count > 0)
            {
                foreach (var _node in node.Children)
                {
                    this.RemoveKey(_node);
                }
            }
        }
        public void RemoveChild(string key)
        {
            var _node = this.GetNode(key);
            if (_node != null)
            {
                this.RemoveChild(_node);
            }
        }
        /// <summary>
        /// The keys are removed before Clear because RemoveChildKey walks Children, which Clear
        /// would empty first.
        /// </summary>
        private void RemoveChild(TreeNode node)
        {
            if (node.Children.Count == 0)
            {
                return;
            }
            this.RemoveChildKey(node);
            node.Children.Clear();
        }
        /// <summary>
        /// Depth-first: each child's subtree is unindexed and emptied, and the caller clears the
        /// direct children collection afterwards.
        /// </summary>
        private void RemoveChildKey(TreeNode node)
        {
            if (node.Children.Count == 0)
            {
                return;
            }
            foreach (var _node in node.Children)
            {
                if (_node.Children.Count > 0)
                {
                    this.RemoveChildKey(_node);
                }
                this.m_hNode.Remove(_node.Key);
                _node.Children.Clear();
            }
        }
        public void Clear()
        {
            this.TreeViewModel.Nodes.Clear();
            this.m_hNode.Clear();
        }
        /// <summary>
        /// Sets the flag before cascading so CheckChild copies the new value to the descendants.
        /// </summary>
        public void OnItemCheckedChanged(string key, bool? isChecked)
        {
            var node = this.GetNode(key);
            if (node == null)
            {
                return;
            }
            node.Checked = isChecked.Value;
            this.CheckChild(node);
        }
        /// <summary>
        /// In multi-select mode, selecting a row toggles its check. This path does not call
        /// CheckChild, so descendants are unchanged.
        /// </summary>
        public void OnSelectionChanged(TreeNode node)
        {
            if(this.TreeViewModel.MultiSelect)
            {
                node.Checked = !node.Checked;
            }
        }
        /// <summary>
        /// Depth-first copy of the node's value to every descendant. Example: unchecking a root
        /// unchecks its children and grandchildren, while ancestors are never updated.
        /// </summary>
        private void CheckChild(TreeNode node)
        {
            if (!this.TreeViewModel.CheckDescendant)
            {
                return;
            }
            if (node.Children.Count == 0)
            {
                return;
            }
            foreach (var _node in node.Children)
            {
                _node.Checked = node.Checked;
                this.CheckChild(_node);
            }
        }
    }
}
