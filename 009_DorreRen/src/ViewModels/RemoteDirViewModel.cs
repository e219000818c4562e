/*
 * Lets the user browse directories on a remote host through the shared NFSCmd.g_oNFSCmd object and
 * pick one. Init logs in and lists the disks into DirList and as root nodes of the tree view tv.
 * Every node whose children are not yet known gets a "..." placeholder child. ExpandTree replaces
 * that placeholder with the real children on demand, DirChanged jumps to a disk, NewFolder creates
 * a folder under the selection, and Ok copies the selected node key into SelPath. All listings are
 * parsed into the single reused m_oDoc.
 */
using GaldeNix;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Xml;

namespace DorreRen.ViewModels
{
    public partial class RemoteDirViewModel : ViewModelBase
    {
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _DirList = new ObservableCollection<ComboBoxKeyValue>();

        [ObservableProperty]
        private ComboBoxKeyValue _DirListSelected;

        /// <summary>
        /// Must be assigned before Init or any command runs, since every tree operation goes
        /// through it.
        /// </summary>
        public UC_TreeView tv;

        private string m_sIp;
        private int m_iPort = 0;
        private string m_sWinUser;
        private string m_sWinUserPwd;

        private XmlDocument m_oDoc = new XmlDocument();

        private string m_sSelPath = "";
        public string SelPath
        { 
            get { return m_sSelPath; } 
        }

        public RemoteDirViewModel()
        {
        }

        public bool Init(string ip, int port, string winUser, string winUserPwd, ref string msg) {
            // The login happens before the connection fields are stored. A failed login leaves
            // them unchanged and shows its error directly instead of returning it in msg.
            if (!LoginToNFS())
                return false;

            m_sIp = ip;
            m_iPort = port;
            m_sWinUser = winUser;
            m_sWinUserPwd = winUserPwd;

            string xml = NFSCmd.g_oNFSCmd.ListDisk(m_sIp, m_iPort, m_sWinUser, m_sWinUserPwd);
            if (NFSCmd.g_oNFSCmd.ErrNumber != 0)
            {
                msg = NFSCmd.g_oNFSCmd.ErrDesc;
                return false;
            }
            // An empty listing returns false without setting msg.
            if (string.IsNullOrEmpty(xml))
                return false;
             
            m_oDoc.LoadXml(xml);
            XmlElement el = m_oDoc.DocumentElement;
            string name, key;
            for (int i = 0; i < el.ChildNodes.Count; i++)
            {
                name = ((XmlElement)el.ChildNodes[i]).GetAttribute("name");
                // The key is the name without its last character, so a name "AB" gives the key
                // "A".
                key = name.Substring(0, name.Length - 1);
                DirList.Add(new ComboBoxKeyValue(name, key));
                tv.AddNode(name, key, "", "");
                // The placeholder is keyed by the node's name plus "...", which keeps it unique
                // per parent; ExpandTree recognizes it by its "..." display name.
                tv.AddNode(name + "...", "...", name, "");
            }

            return true;
        }

        private bool LoginToNFS()
        {
            NFSCmd.g_oNFSCmd = null;
            NFSCmd.GetNFSCmd(Global.g_connState);
            if (NFSCmd.g_oNFSCmd.ErrNumber != 0)
            {
                this.ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc, "");
                return false;
            }
            return true;
        }

        public void DirChanged(ComboBoxKeyValue selected) {
            if (selected == null)
                return;

            string key = selected.key.ToString()!;
            // The node is loaded before it is selected and expanded, so the expanded node already
            // shows its real children.
            TreeNode nd = tv.GetNode(key);
            ExpandTree(nd);
            tv.SelectedItem = nd;
            tv.Expand(key);
        }

        public void ExpandTree(string key)
        { 
            ExpandTree(tv.GetNode(key));
        }

        private void ExpandTree(TreeNode node) {
            TreeNode fd = node.FirstNode;
            if (fd == null)
                return;
            // Only a node whose first child is the placeholder is loaded. Nodes already loaded, or
            // with no children, return here.
            if (fd.NodeName != "...")
                return;

            // Children are removed before the query. If the listing fails or is empty, the node is
            // left with no children, and later calls return at the first check without querying
            // again.
            tv.RemoveChild(node.Key);

            string xml = NFSCmd.g_oNFSCmd.Dir(m_sIp, m_iPort, m_sWinUser, m_sWinUserPwd, node.Key);
            if (NFSCmd.g_oNFSCmd.ErrNumber != 0)
            {
                // The error is shown but processing continues, and an empty result then ends the
                // method.
                this.ShowErrorMessage(NFSCmd.g_oNFSCmd.ErrDesc,"");
            }
            if (string.IsNullOrEmpty(xml))
                return;

            m_oDoc.LoadXml(xml);
            XmlElement el = m_oDoc.DocumentElement;
            string key;
            XmlElement node1;
            for (int i = 0; i < el.ChildNodes.Count; i++)
            {
                node1 = (XmlElement)el.ChildNodes[i];
                key = node1.GetAttribute("path");
                // Each child is keyed by its path attribute and gets its own placeholder, so it
                // can be expanded lazily in turn.
                tv.AddNode(key, node1.GetAttribute("name"), node.Key, "");
                tv.AddNode(key + "...", "...", key, "");
            }
        }


        [RelayCommand]
        internal void Ok()
        {
            try
            {
                if (tv.SelectedItem == null)
                {
                    this.ShowErrorMessage(ResourceControl.LoadResString(42804, "请选择文件目录！"), "");
                    return;
                }

                // SelPath returns this key from now on.
                m_sSelPath = tv.SelectedItem.Key;

                this.SendWinMessageOk("");
            }
            catch (Exception exception)
            {
                this.ShowErrorMessage(exception.Message, "");
            }
        }

        [RelayCommand]
        private async Task NewFolder()
        {
            string folderName = "";
            string key;

            DorreRen.Views.frm_InputBox frm = new DorreRen.Views.frm_InputBox();
            await frm.ShowAndReturn(Global.MainWnd, ResourceControl.LoadResString(42807, "请输入您要新建的文件夹名称:"), ResourceControl.LoadResString(42808, "新建文件夹"), false, false);
            if (frm.DialogResult == DialogResult.OK)
            {
                folderName = ((InputBoxViewModel)frm.DataContext).Input;
                if (string.IsNullOrEmpty(folderName))
                    return;
                if (tv.SelectedItem == null)
                {
                    this.ShowErrorMessage(ResourceControl.LoadResString(42804, "请选择文件目录！"), "");
                    return;
                }
                key = tv.SelectedItem.Key;
                // The new folder path is built with Path.Combine, which uses the local platform's
                // separator.
                if (NFSCmd.g_oNFSCmd.Mk(m_sIp, m_iPort, m_sWinUser, m_sWinUserPwd, System.IO.Path.Combine(key, folderName), false))
                {
                    TreeNode fd = tv.SelectedItem.FirstNode;
                    // If the selected node still has its placeholder, its children are not loaded
                    // yet, so nothing is added. Its next expansion lists the new folder from the
                    // host.
                    if (fd != null && fd.NodeName == "...")
                        return;
                    // The GetNode check avoids adding a second node with a key that already
                    // exists.
                    if (tv.GetNode(System.IO.Path.Combine(key, folderName)) == null)
                        tv.AddNode(System.IO.Path.Combine(key, folderName), folderName, key, "");
                }
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            //取消
            this.SendWinMessageCancel();
        }

    }
}
