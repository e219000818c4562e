/*
 * Runs a backup-plan dialog whose state lives in a BkplanViewModel set up in the constructor.
 * Callers open it with ShowAndReturn, which shows the window only if the view model initialises.
 * While it is open, OpenForm messages open the app-selection or schedule dialog as children, and
 * their results are copied back on OK.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DorreRen.Messenger;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_Bkplan : frm_Base
    {
        public frm_Bkplan()
        {
            InitializeComponent();
            DataContext = new BkplanViewModel();
            Loaded += (s, e) =>
            {

            };
        }
        public async Task<DialogResult> ShowAndReturn(Window owner, int taskld = 0)
        {
            // If Init fails, the window is never shown and Cancel is returned; taskld defaults to
            // 0 when omitted.
            if (!((BkplanViewModel)this.DataContext!).Init(taskld)) return DialogResult.Cancel;
            await ShowDialog(owner);
            // DialogResult is read after ShowDialog completes, so it holds whatever value was set
            // while the window was open.
            return DialogResult;
        }

        /// <summary>
        /// 备份应用文件改变
        /// </summary>
        private void OnBKFileCheckedChanged(object? sender, RoutedEventArgs e)
        {
            ((BkplanViewModel)this.DataContext).BKFileCheckedChanged((bool)((CheckBox)sender)!.IsChecked!);
        }

        /// <summary>
        /// 只允许输入数字
        /// </summary>
        private void OnNumTextBoxChanged(object? sender, TextChangedEventArgs e)
        {
            var o = (TextBox)sender!;
            o.Text = o.Text.RemoveNonNum();
        }

        protected async override void DoOperate(WinMessage m)
        {
            try
            {
                if (m == null) return;

                if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    // The message data carries the target form type under "frmTyp"; the payload
                    // read from "frmData" is not used by either branch below.
                    var frmTyp = (Type)m.Data.GetPropertyValue("frmTyp");
                    var frmData = m.Data.GetPropertyValue("frmData");

                    //选择应用菜单
                    if (frmTyp == typeof(frm_SelApp))
                    {
                        var f = new frm_SelApp();
                        // The current selection is passed in so the picker opens with it
                        // preselected. On OK, both lists are replaced together and NFSExisted runs
                        // on the new selection.
                        await f.ShowAndReturn(this, ((BkplanViewModel)this.DataContext!).AppIds, ((BkplanViewModel)this.DataContext!).AppNames);
                        if (f.DialogResult != DialogResult.OK) return;
                        ((BkplanViewModel)this.DataContext!).AppIds = ((SelAppViewModel)f.DataContext!).AppIds;
                        ((BkplanViewModel)this.DataContext!).AppNames = ((SelAppViewModel)f.DataContext!).AppNames;
                        ((BkplanViewModel)this.DataContext!).NFSExisted();

                    }

                    //定时主界面
                    if (frmTyp == typeof(frm_Schedule))
                    {
                        var f = new frm_Schedule();
                        await f.ShowAndReturn(this, ((BkplanViewModel)this.DataContext!).Schedule);
                        // Only the schedule's description string is stored on the plan model; a
                        // cancelled dialog leaves Sche unchanged.
                        if (f.DialogResult == DialogResult.OK) ((BkplanViewModel)this.DataContext!).BkplanModel.Sche = ((ScheduleViewModel)f.DataContext!).ScheDesc;
                    }
                }
            }
            catch (Exception ex)
            {
                // This handler is async void, so errors are caught here and shown to the user
                // rather than propagated to a caller.
                await ShowErrorMessage(ex.Message);
            }
        }
    }
}
