using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using VeltaTra;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_Register : frm_Base
    {
        public frm_Register()
        {
            this.InitializeComponent();
            this.DataContext = new RegisterViewModel();
            //窗口加载后
            this.Loaded += delegate
            {
                bool classic = true;
#if PROFESSIONAL
                classic = false;
#endif
                //设置单选按钮的显示内容,根据最大数量设置不同的组件
                for (int i = 0; i <= ((RegisterViewModel)this.DataContext).cstMaxCombo; i++)
                {
                    var radioButton = this.FindControl<RadioButton>("rdoF" + i);
                    radioButton.Content = ResourceControl.LoadResString(3126, "") + i;
                    //古典版隐藏套餐0-4
                    if (classic && i <= 4)
                    {
                        radioButton.IsVisible = false;
                    }
                }
                // 默认选中8号套餐
                ((RegisterViewModel)this.DataContext).RegisterModel.Feature = 8;
                //古典版调整窗体高度
                if (classic)
                {
                    this.Height -= 34;
                }
            };
        }
        /// <summary>
        /// 显示并返回结果
        /// </summary>
        public async Task<DorreRen.Public.DialogResult> ShowAndReturn(Window owner)
        {
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        protected override async void DoOperate(WinMessage winMessage)
        {
            try
            {
                //保存文件
                if (winMessage.Command == CESEnum_WinMessageCommand.SaveFile)
                {
                    string filename = await this.SaveFile(((RegisterViewModel)this.DataContext).FileName, "*.txt");
                    if (string.IsNullOrEmpty(filename)) return;
                    ((RegisterViewModel)this.DataContext).Apply(filename);
                }
                //导入注册文件
                else if (winMessage.Command == CESEnum_WinMessageCommand.OpenFile)
                {
                    string filename = await this.OpenOneFile("*.txt|*.TXT");
                    if (string.IsNullOrEmpty(filename)) return;
                    ((RegisterViewModel)this.DataContext).Import(filename);
                }
            }
            catch (Exception ex)
            {
                await this.ShowErrorMessage(ex.Message, "", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }
        /// <summary>
        /// 隐藏cax选择
        /// </summary>
        void HideFraCax()
        {
            this.grpCax.IsVisible = false;
            this.Height -= 100;
        }
    }
}
