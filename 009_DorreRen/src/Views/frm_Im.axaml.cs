/*
 * Code-behind for the message settings dialog. The constructor gives the window a fresh
 * ImViewModel as its DataContext. Four checkbox handlers pass each box's state to the matching
 * ImViewModel method. Numeric text boxes are filtered on every edit. ShowAndReturn opens the
 * window modally and hands back its DialogResult once it closes.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DorreRen.Public;
using DorreRen.ViewModels;
using DorreRen.Messenger;
using System.Threading.Tasks;
using TextBox = Avalonia.Controls.TextBox;
using System;

namespace DorreRen.Views
{
    /// <summary>
    /// 消息界面设置
    /// </summary>
    public partial class frm_Im : frm_Base
    {
        public frm_Im()
        {
            InitializeComponent();
            // The checkbox handlers cast DataContext to ImViewModel, so assigning a view model of
            // another type here would make them throw InvalidCastException.
            this.DataContext = new ImViewModel();

            this.Loaded += delegate
            {
            };
        }

        /// <summary>
        /// 显示并返回对象
        /// </summary>
        /// <param name="owner"></param>
        /// <returns></returns>
        public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window? owner)
        {
            // The await finishes only after the window has closed, so the next line reads whatever
            // DialogResult holds at that moment.
            await base.ShowDialog(owner);
            return this.DialogResult;
        }

        /// <summary>
        /// 文本框只能输入数字
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            // Assigning Text inside its own TextChanged handler raises the event again whenever
            // the filtered value differs, so the handler runs a second time on the already
            // filtered text.
            textbox.Text = PubHelper.RemoveNonNum(textbox.Text);
        }

        /// <summary>
        /// 客户端复选框改变触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClientCheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and its Value is forwarded unchanged to the view
            // model. The other three checkbox handlers follow the same pattern.
            var isChecked = (sender as CheckBox).IsChecked;
            ((ImViewModel)DataContext).OnClientCheckedChanged(isChecked.Value);
        }

        /// <summary>
        /// 企业微信复选框改变触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWxCheckedChanged(object sender, RoutedEventArgs e)
        {
            var isChecked = (sender as CheckBox).IsChecked;
            ((ImViewModel)DataContext).OnWxCheckedChanged(isChecked.Value);
        }

        /// <summary>
        /// 钉钉复选框改变触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDingCheckedChanged(object sender, RoutedEventArgs e)
        {
            var isChecked = (sender as CheckBox).IsChecked;
            ((ImViewModel)DataContext).OnDingCheckedChanged(isChecked.Value);
        }

        /// <summary>
        /// 飞书复选框改变触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // Only the target method on ImViewModel differs from the other three checkbox
            // handlers.
            var isChecked = (sender as CheckBox).IsChecked;
            ((ImViewModel)DataContext).OnFsCheckedChanged(isChecked.Value);
        }

        /// <summary>
        /// 操作消息
        /// </summary>
        /// <param name="winMessage"></param>
        protected async override void DoOperate(WinMessage winMessage)
        {
        }
    }
}
