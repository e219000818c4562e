/*
 * Hosts a modal dialog whose state lives in a LogBkplanViewModel created in the constructor.
 * ShowAndReturn initializes that view model for a task id and shows the window only when
 * initialization succeeds. While the window is open, OpenForm messages in DoOperate launch a child
 * app-selection or schedule dialog and copy its result back only when the child closes with OK.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MsBox.Avalonia.Enums;
using DorreRen.Messenger;
using System;
using System.Threading.Tasks;
using DorreRen.Public;
using DorreRen.ViewModels;

namespace DorreRen.Views
{
    public partial class frm_LogBkplan : frm_Base
    {
        public frm_LogBkplan()
        {
            InitializeComponent();

            DataContext = new LogBkplanViewModel();

            this.Loaded += (s, e) =>
            {

            };
        }

        public async Task<DialogResult> ShowAndReturn(Window owner,int taskld=0)
        {
            var dc = (LogBkplanViewModel)DataContext;
            if (!dc.Init(taskld))
            {
                return DialogResult.Cancel;
            }

            await ShowDialog(owner);

            // DialogResult is read after ShowDialog completes, so it reflects how the user closed
            // the window.
            return DialogResult;
        }
        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            // Writes the filtered text back, so characters that RemoveNonNum drops never stay in
            // the box.
            textbox.Text = PubHelper.RemoveNonNum(textbox.Text);
        }
        /// <summary>
        /// Because this is async void, callers cannot observe its exceptions, so they are caught
        /// here and shown in a message box.
        /// </summary>
        protected async override void DoOperate(WinMessage m)
        {
            try
            {

                if (m == null)
                {
                    return;
                }

                var dc = (LogBkplanViewModel)DataContext;
                if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    // frmTyp picks the child dialog, and any other type is ignored.
                    var DlgType = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
                    var dat = PubHelper.GetPropertyValue(m.Data, "frmData");
                    if (DlgType == typeof(frm_SelApp))
                    {
                        frm_SelApp f = new frm_SelApp();
                        // The current selection is passed in so the picker starts from it.
                        await f.ShowAndReturn(this, dc.AppIds, dc.AppNames);
                        if (f.DialogResult == DialogResult.OK)
                        {
                            var ff = (SelAppViewModel)f.DataContext;
                            dc.AppIds = ff.AppIds;
                            dc.AppNames = ff.AppNames;
                        }
                    }
                    else if (DlgType == typeof(frm_Schedule))
                    {
                        frm_Schedule f = new frm_Schedule();
                        await f.ShowAndReturn(this, dc.Schedule);
                        if (f.DialogResult == DialogResult.OK)
                        {
                            var ff = (ScheduleViewModel)f.DataContext;
                            // Only the schedule's description text is stored on BkplanModel.Sche,
                            // and dc.Schedule is not reassigned here.
                            dc.BkplanModel.Sche = ff.ScheDesc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowErrorMessage(ex.Message, "", MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
            }
        }

    }
}
