/*
 * Code-behind for an SMS settings dialog whose state and logic live in a SmsViewModel set as its
 * DataContext. Control events are forwarded to that view model, and text changes mostly just flag
 * an update. ShowAndReturn gives the view model the grdSmsVar control and calls Init before
 * showing the window modally. DoOperate handles messages coming back from the view model: it shows
 * a confirmation prompt, or opens the URL-builder dialog and passes its result back to the view
 * model.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Data;
using MsBox.Avalonia.Enums;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class frm_Sms : frm_Base
    {
        public frm_Sms()
        {
            // The view model is created only after the XAML controls are built.
            InitializeComponent();
            //逻辑
            DataContext = new SmsViewModel();

            this.Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// The grid must be assigned before Init is called, and the DialogResult is read only after
        /// the modal window closes.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            ((SmsViewModel)DataContext).grdSmsVar = grdSmsVar;
            ((SmsViewModel)DataContext).Init();
            await ShowDialog(owner);
            return DialogResult;
        }

        //短信中心下拉框切换事件
        private void OnSmsSenderTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SmsViewModel)DataContext).SmsSenderTypeSelectionChanged();
        }

        //GSM选择事件
        private void OnGSMCheckedChanged(object sender, RoutedEventArgs e)
        {
            ((SmsViewModel)DataContext).ModemCheckedChanged(((RadioButton)sender).IsChecked.Value);
        }

        //CDMA选择事件
        private void OnCDMACheckedChanged(object sender, RoutedEventArgs e)
        {
            ((SmsViewModel)DataContext).ModemCheckedChanged(!((RadioButton)sender).IsChecked.Value);
        }

        //速度下拉改变事件
        public void OnSpeedSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SmsViewModel)DataContext).SetUpdate();
        }

        //端口下拉改变事件
        public void OnPortSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SmsViewModel)DataContext).SetUpdate();
        }

        //接收手机号验证
        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // The cleaned text is written back into the same box, so the field keeps only what
            // RemoveNonNum returns.
            tb.Text = PubHelper.RemoveNonNum(tb.Text);
        }

        //验证短信中心号码
        private void OnSMSCCodeTextChanged(object sender, TextChangedEventArgs e)
        {
            ((SmsViewModel)DataContext).SetUpdate();
        }
        
        //验证url
        private void OnUrlTextChanged(object sender, TextChangedEventArgs e)
        {
            ((SmsViewModel)DataContext).SetUpdate();
        }

        /// <summary>
		///处理界面消息
		/// 如果重新实现该方法不要投递给基类(base)
		/// </summary>
		/// <param name="m"></param>
		protected override async void DoOperate(WinMessage m)
        {
            try
            {
                // A null message is ignored instead of throwing.
                if (m == null)
                {
                    return;
                }
                if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage)
                {
                    // Only a Yes answer reaches the view model. Any other button does nothing, and
                    // AfterConfirm is never called with false.
                    if ((await ShowConfirmMessage(((MessageInfo)m.Data).Text, ((MessageInfo)m.Data).Title, ((MessageInfo)m.Data).ButtonType, ((MessageInfo)m.Data).IconType)) == MsBox.Avalonia.Enums.ButtonResult.Yes)
                    {
                        ((SmsViewModel)DataContext).AfterConfirm(true);
                    }
                }
                else if(m.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    // The payload is read by property name through reflection, so the sender must
                    // supply properties named frmTyp and frmData.
                    Type frmType = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
                    object frmData = PubHelper.GetPropertyValue(m.Data, "frmData");
                    // Form types other than frm_SmsMakeUrl are silently ignored.
                    if (frmType == typeof(frm_SmsMakeUrl))
                    {
                        // The current encode setting is passed in so the URL dialog opens with the
                        // same choice.
                        bool encodeChecked = ((SmsViewModel)DataContext).SmsModel.EncodeUrlChecked;
                        var frm = new frm_SmsMakeUrl();
                        // A null frmData throws here, and the catch below reports it as an error.
                        string dev = frmData.ToString();
                        await frm.ShowAndReturn(this, encodeChecked, dev);

                        // Only an OK result copies the platform info, URL, success flag and encode
                        // choice back.
                        if (frm.DialogResult == DorreRen.Public.DialogResult.OK)
                        {
                            ((SmsViewModel)DataContext).AfterMakeUrl(frm.PlatformInfo, frm.Url, frm.SuccessFlag, frm.EncodeUrl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Because the method is async void, exceptions are shown to the user here rather
                // than passed to a caller.
                await ShowErrorMessage(ex.Message);
            }
        }
    }
}
