/*
 * Lets the user pick a directory on a remote host. The constructor attaches a RemoteDirViewModel
 * and, once loaded, sends tree expansion events to it. ShowAndReturn gives the view model the tree
 * and connection details, then either shows an error or opens the dialog modally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    /// <summary>
    /// 远程选择目录
    /// </summary>
    public partial class frm_RemoteDir : frm_Base
    {
        public frm_RemoteDir()
        {
            InitializeComponent();
            DataContext = new RemoteDirViewModel();

            this.Loaded += (s, e) =>
            {
                // Bubble routing lets this handler catch ExpandedEvent when it bubbles up to the
                // tree.
                this.tv.AddHandler<ExpandedEventArgs>(UC_TreeView.ExpandedEvent, tv_ExpandedHandler, RoutingStrategies.Bubble);
            };
        }

        public async Task<DialogResult> ShowAndReturn(Window owner, string ip,int port , string winUser , string winUserPwd)
        {
            ((RemoteDirViewModel)this.DataContext).tv = this.tv;
            string err = "";
            // On failure Init fills err, and the dialog is never opened.
            if (!((RemoteDirViewModel)this.DataContext).Init(ip , port , winUser , winUserPwd , ref err))
            {
                // 弹出错误信息
                await ErrorControl.ShowErrorMessage(owner, err, "", MsBox.Avalonia.Enums.ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Error);
                return DialogResult.Cancel;
            }

            await this.ShowDialog(owner);
            // This is the window's DialogResult, read after the modal dialog closes.
            return DialogResult;
        }


        private void tv_ExpandedHandler(object sender, ExpandedEventArgs e)
        {
            ((RemoteDirViewModel)(this.DataContext)).ExpandTree(e.key);
        }


        private void OnDirChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            ((RemoteDirViewModel)(this.DataContext)).DirChanged((DorreRen.Models.ComboBoxKeyValue)((ComboBox)sender).SelectedItem);
        }

        /// <summary>
        /// Messages are ignored here.
        /// </summary>
        protected override async void DoOperate(WinMessage winMessage)
        {
        }
    }
}
