/*
 * A modal dialog that prepares its view model for a given id, shows itself over an owner window
 * and hands back the dialog result once closed; left-clicking the eye image toggles masking of the
 * txtPat box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_AiCozeParam : frm_Base
	{
		public frm_AiCozeParam()
		{
			InitializeComponent();
			// ShowAndReturn casts DataContext to this type, so replacing it with another view
			// model breaks that call.
			this.DataContext = new AiCozeParamViewModel();
            this.Loaded += (s, e) =>
            {

            };
		}

        public async Task<DialogResult> ShowAndReturn(Window owner, string id)
        {
            ((AiCozeParamViewModel)this.DataContext).Init(id);
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        /// <summary>
        /// 点击密码框旁边的小眼睛，查看密码
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPlaintextClick(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint((Image)sender).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // '\0' means no masking, so each left press flips between plain text and
                // asterisks.
                txtPat.PasswordChar = (txtPat.PasswordChar == '\0') ? '*' : '\0';
            }            
        }
        
        protected async override void DoOperate(WinMessage winMessage)
        {
            
        }

        
	}
}
