using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using DorreRen.Messenger;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using NPOI.OpenXmlFormats.Vml;
using DorreRen.Public;
using NPOI.HPSF;
using Avalonia.Input;
using Avalonia.Media;

namespace DorreRen.Views
{
    public partial class frm_SmsMakeUrl : frm_Base
    {
        #region 供外部访问的接口
        /// <summary>
        /// These accessors cast DataContext, so they assume the view model set in the constructor
        /// has not been replaced.
        /// </summary>
        public string Url
        {
            get { return ((SmsMakeUrlViewModel)DataContext).Url; }
        }

        public string SuccessFlag
        {
            get { return ((SmsMakeUrlViewModel)DataContext).SuccessFlag; }
        }

        public bool EncodeUrl
        {
            get { return ((SmsMakeUrlViewModel)DataContext).EncodeUrl; }
        }
        public string PlatformInfo
        {
            get { return ((SmsMakeUrlViewModel)DataContext).PlatformInfo; }
        }
        #endregion

        public frm_SmsMakeUrl()
        {
            InitializeComponent();
            DataContext = new SmsMakeUrlViewModel();
            Loaded += (s, e) =>
            {
            };
        }

        /// <summary>
        /// Init must run before the dialog opens so the fields show the passed settings.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Avalonia.Controls.Window owner, bool encodeUrl, string platformInfo)
        {
            ((SmsMakeUrlViewModel)DataContext).Init(encodeUrl, platformInfo);
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        /// <summary>
        /// 下拉变化时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SmsMakeUrlViewModel)DataContext).SelectionChanged();
        }

        /// <summary>
        /// 通讯密码输入框值变化时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPwdChanged(object? sender, TextChangedEventArgs e)
        {
            ((SmsMakeUrlViewModel)DataContext).PwdChanged();
        }

        /// <summary>
        /// 通讯密码明文点击查看
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPlaintextClick(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only the left-button press toggles the secret's visibility; right or middle presses
            // fall through without effect.
            var properties = e.GetCurrentPoint((Visual)sender!).Properties;
            if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // Toggling between '\0' and '*' shows or masks the secret; '\0' means no masking,
                // so a second left click hides it again.
                txtSecret.PasswordChar = txtSecret.PasswordChar == '\0' ? '*' : '\0';
            }
        }

        /// <summary>
        /// 处理消息
        /// </summary>
        /// <param name="m"></param>
        protected override async void DoOperate(WinMessage m)
        {
            try
            {
                // Only an open-form request for the template editor is handled here; other
                // messages are ignored.
                if (m.Command == CESEnum_WinMessageCommand.OpenForm && (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp")! == typeof(frm_SmsTmp))
                {//打开短信模板编辑框
                        //加载当前模板json到模板编辑窗口去
                        string tmp= ((SmsMakeUrlViewModel)DataContext).SmsMakeUrlModel.SmsTmp.Trim();
                        // Starts empty so the template editor always gets a dictionary, even when
                        // no template text has been entered.
                        var smsTmpDict = new Dictionary<string, string>();
                        if (!string.IsNullOrEmpty(tmp))
                        {
                            try
                            {
                                // Text that is not a flat string-to-string JSON object is ignored,
                                // leaving the empty dictionary; JSON "null" makes this null.
                                smsTmpDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(tmp);
                            }
                            catch { }
                        }
                        int platformId = ((SmsMakeUrlViewModel)DataContext).PlatformId;
                    frm_SmsTmp frmSmsTmp = new frm_SmsTmp();
                    await frmSmsTmp.ShowAndReturn(this, smsTmpDict, platformId);
                    // Only OK writes back; cancelling keeps the previous template text, including
                    // text that failed to parse.
                    if (frmSmsTmp.DialogResult == DialogResult.OK)
                    {//取回来模板json，保存到SmsTmp属性中，供打开文件使用
                        ((SmsMakeUrlViewModel)DataContext).SmsMakeUrlModel.SmsTmp = Newtonsoft.Json.JsonConvert.SerializeObject(frmSmsTmp.Tmps);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or saving templates is reported to the user, since an
                // async void handler cannot pass the exception to a caller.
                await this.ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }
    }
}
