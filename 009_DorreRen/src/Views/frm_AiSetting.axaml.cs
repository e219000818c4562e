/*
 * Avalonia dialog window that uses an AiSettingViewModel as its data context, passes it the grd
 * control once the window has loaded, and returns the window's DialogResult after a modal show. A
 * text handler strips non-numeric characters from input boxes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;




using DorreRen.ViewModels;
using DorreRen.Messenger;
using DorreRen.Public;

namespace DorreRen.Views
{
    public partial class frm_AiSetting : frm_Base
    {
        public frm_AiSetting()
        {
            InitializeComponent();

            DataContext = new AiSettingViewModel();
            // The view model receives grd only in Loaded, and Init runs after grd is assigned.
            this.Loaded += (s, e) =>
            {
                ((AiSettingViewModel)this.DataContext).grd = grd;
                ((AiSettingViewModel)this.DataContext).Init();
            };
        }
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            await this.ShowDialog(owner);
            // DialogResult is read only after the modal dialog has closed.
            return this.DialogResult;
        }
        #region 文本框只能输入整数和小数
        /// <summary>
        /// 输入移除非数字
        /// </summary>
        private void OnNumTextBoxChanged(object? sender, TextChangedEventArgs e)
        {
            // The sender is cast without a check, so this handler must be attached only to TextBox
            // controls.
            TextBox InPut = (TextBox)sender;
            InPut.Text = PubHelper.RemoveNonNum(InPut.Text);
        }
        #endregion
        #region 消息响应函数
        protected override async void DoOperate(WinMessage winMessage)
        {
        }
        #endregion
    }
}
