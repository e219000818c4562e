/*
 * Code-behind for a modal system-options window whose logic lives in a SysOptionViewModel created
 * in the constructor. ShowAndReturn hands the window's two grids to that view model, calls Init,
 * shows the window modally over the owner and returns its DialogResult. Checkbox handlers pass the
 * new checked state to the view model, and numeric text boxes are stripped back to digits on every
 * edit. DoOperate answers OpenForm messages by opening a sub-dialog and, when it returns OK,
 * writing its result into the shared Global.m_oSysSetting.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_SysOption : frm_Base
    {
        public frm_SysOption()
        {
            InitializeComponent();
            this.DataContext = new DorreRen.ViewModels.SysOptionViewModel();

            this.Loaded += (s, e) =>
            {
            };

        }

        /// <summary>
        /// The view model is given the grids before Init runs, so Init can use them; the task
        /// completes only after the dialog closes.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner)
        {
            ((SysOptionViewModel)this.DataContext).grd = grd;
            ((SysOptionViewModel)this.DataContext).grdDirectSql = grdDirectSql;

            ((SysOptionViewModel)this.DataContext).Init();
            await this.ShowDialog(owner);
            return this.DialogResult;
        }

        private void OnNumTextBoxChanged(object? sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender!;
            // The text is passed through PubHelper.RemoveNonNum and written back to the same box.
            textBox.Text = PubHelper.RemoveNonNum(textBox.Text);
        }

        private void OnImageCheckedChanged(object? sender, RoutedEventArgs e)
        {
            // IsChecked is read with a null-forgiving Value, so this handler expects the box to
            // hold true or false.
            bool bIsChecked =((CheckBox)sender!).IsChecked!.Value;
            ((SysOptionViewModel)this.DataContext).ImageCheckedChanged(bIsChecked);
        }

        private void OnIconCheckedChanged(object? sender, RoutedEventArgs e)
        {
            bool bIsChecked = ((CheckBox)sender!).IsChecked!.Value;
            ((SysOptionViewModel)this.DataContext).IconCheckedChanged(bIsChecked);
        }

        private void OnDirectSqlCheckedChanged(object? sender, RoutedEventArgs e)
        {
            bool bIsChecked = ((CheckBox)sender!).IsChecked!.Value;
            ((SysOptionViewModel)this.DataContext).DirectSqlCheckedChanged(bIsChecked);
        }

        protected override async void DoOperate(WinMessage? m)
        {
            try
            {
                if (m == null)
                {
                    return;
                }

                if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    // The target form type and its data are read from m.Data by property name.
                    var frmTyp = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
                    var frmData = PubHelper.GetPropertyValue(m.Data, "frmData");
                    if (frmTyp == typeof(frm_ExceptionUsers))
                    {
                        var exceptionUsers = Global.m_oSysSetting.TimeOutExceptionUsers;

                        var frm = new frm_ExceptionUsers();
                        await frm.ShowAndReturn(this, exceptionUsers);
                        // A result other than OK returns here and leaves the stored exception
                        // users unchanged.
                        if (frm.DialogResult != DialogResult.OK) return;
                        Global.m_oSysSetting.TimeOutExceptionUsers = ((ExceptionUsersViewModel)(frm.DataContext!)).ExceptionUsers;
                    }
                    else if (frmTyp == typeof(frm_Ads))
                    {
                        var frm = new frm_Ads();
                        await frm.ShowAndReturn(this, Global.m_oSysSetting.Ads);
                        if (frm.DialogResult == DialogResult.OK)
                        {
                            Global.m_oSysSetting.Ads = ((AdsViewModel)(frm.DataContext!)).Json;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures, including those from the sub-dialogs, are shown as a message and are
                // not thrown out of this async void method.
                await this.ShowErrorMessage(ex.Message);
                return;
            }
        }
    }
}
