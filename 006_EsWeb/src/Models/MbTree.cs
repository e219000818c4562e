/*
 * Turns a flat list of nodes, each carrying its own key and its parent key, into nested
 * dictionaries keyed by node key. It also packs that tree with the tree widget's options for the
 * caller to serialize. GetTreeData hands off to GetTreeData_1, which copies the option flags and
 * calls mkTree for the nodes. mkTree groups nodes by parent key, picks the roots, then expands
 * them with an explicit stack instead of recursion.
 */
using VeltaTra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EsWeb.Models
{
    public class MbTree
    {
        private class TreeNodeTemp
        {
            public string k { get; set; }
            public string v { get; set; }
            public string fk { get; set; }
            public string d { get; set; }

            public string pathStr { get; set; }
            public List<string> path { get; set; }

        }

        private class TreeNode
        {
            public string k { get; set; }
            public string v { get; set; }

            public List<TreeNode> ss { get; set; }
        }
        /// <summary>
        /// Outgoing tree node; k is left out of JSON because the key already appears as the
        /// dictionary key under the parent, and ss stays null for a leaf.
        /// </summary>
        public class TreeItem
        {
            [Newtonsoft.Json.JsonIgnore]
            public string k { get; set; }
            public string v { get; set; }
            public string d { get; set; }
            public Dictionary<string, TreeItem> ss { get; set; }
        }
        /// <summary>
        /// Returns the top-level items keyed by key, or null when nothing is built, e.g. for an
        /// empty list; it rewrites fk on input nodes whose key equals their parent key.
        /// </summary>
        private Dictionary<string, TreeItem> mkTree(List<ESWeb10.DataTreeToMb.DataNodeOfTree> list)
        {
            Dictionary<string, TreeItem> t = new Dictionary<string, TreeItem>();
            //treelist 按父节点号分组，形成一颗顶层节点号的树
            Dictionary<string, List<ESWeb10.DataTreeToMb.DataNodeOfTree>> groupByFk = new Dictionary<string, List<ESWeb10.DataTreeToMb.DataNodeOfTree>>();
            HashSet<string> keys = new HashSet<string>();
            foreach (var n in list)
            {
                if (n.k == n.fk)
                {//一些树的顶层节点key与父节点相同
                    // Without this the node would sit only in its own group and could never be
                    // reached from a root.
                    n.fk = "";
                }
                if (!groupByFk.ContainsKey(n.fk))
                {
                    groupByFk.Add(n.fk, new List<ESWeb10.DataTreeToMb.DataNodeOfTree>());
                }
                groupByFk[n.fk].Add(n);
                if (!keys.Contains(n.k))
                {
                    keys.Add(n.k);
                }
            }
            //树的顶层,等于""的父节点GUID必定属于顶层；如果数据有问题，也可能数据中父节点GUID不存在
            //树节点按层次顺序进栈
            Stack<TreeItem> stack = new Stack<TreeItem>();
            //栈内节点的祖先GUID不属于栈内节点GUID，在本栈之外，先处理栈内节点——不属于栈内父节点GUID，不符合先进后出特性
            List<string> fks = new List<string>();
            if (groupByFk.ContainsKey(""))
            {
                fks.Add("");
            }
            // A parent key that matches no node's key also becomes a root, so nodes with a missing
            // parent still appear, under a placeholder.
            foreach (var fk in groupByFk.Keys.Where(id => !keys.Contains(id) && id != ""))
            {
                fks.Add(fk);
            }
            foreach (string fk in fks)
            {
                // Example: nodes A(fk ""), B(fk A), C(fk X) give roots "" and X, so the result is
                // {"": {A: {B}}, X: {C}} with placeholders whose k, v and d are the parent key;
                // without C only "" is a root and the result is {A: {B}}.
                if (fks.Count == 1 && string.IsNullOrEmpty(fk))
                {
                    foreach (var n in groupByFk[fk])
                    {
                        var i = new TreeItem() { d = n.d, k = n.k, v = n.v, ss = null, };
                        stack.Push(i);
                        t.Add(n.k, i);
                    }
                }
                else
                {
                    var i = new TreeItem() { d = fk, k = fk, v = fk, ss = null, };
                    stack.Push(i);
                    t.Add(fk, i);
                }
            }
            //树遍历:栈内节点的子节点GUID都在groupByFk里，另外一种遍历方法可以不用stack进/出栈，而使用递归方法遍历
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                if (groupByFk.ContainsKey(i.k))
                {
                    foreach (var n in groupByFk[i.k])
                    {
                        TreeItem sItem = new TreeItem() { d = n.d, k = n.k, v = n.v, ss = null };                        
                        if (i.ss == null)
                        {
                            i.ss = new Dictionary<string, TreeItem>();
                        }
                        if (!i.ss.ContainsKey(n.k))
                        {
                            i.ss.Add(n.k, sItem);
                            stack.Push(sItem);
                        }
                    }
                    // Each parent key is expanded at most once, so a repeated key or a cycle
                    // yields a childless copy instead of endless expansion.
                    groupByFk.Remove(i.k);
                }
            }
            return t.Count > 0 ? t : null;
        }

        private Dictionary<string, object> GetTreeData_1(ESWeb10.DataTreeToMb data)
        {
            // Boolean options go out as 1 or 0; the other settings pass through unchanged.
            return new Dictionary<string, object>()
            {
                {"mia",data.mia?1:0},
                {"multi",data.multiSel?1:0},
                {"leaf",data.leafOnly?1:0},
                {"retType",data.retType},
                {"splitChar",data.splitChar},
                {"separate",data.separateFill},
                {"distinct",data.distinct?1:0},
                {"sortByNode",data.sortByNode?1:0},
                {"nodes",mkTree(data.nodes.Cast<ESWeb10.DataTreeToMb.DataNodeOfTree>().ToList())}
            };
        }
        public Dictionary<string, object> GetTreeData(ESWeb10.DataTreeToMb data)
        {
            return this.GetTreeData_1(data);
        }

        public MbTree()
        {

        }
    }
}
