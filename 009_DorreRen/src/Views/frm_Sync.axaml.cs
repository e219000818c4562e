/*
 * Runs a dialog around a SyncViewModel and passes UI events to it: grid cell edits, grid popup and
 * clear button clicks, role and server selection changes, and text typed into the server combo
 * box. ShowAndReturn gives the view model both grids and calls Init before the modal dialog opens,
 * so the grids are set before any later call to the view model. Messages that reach DoOperate let
 * the view model ask for a confirmation box or a child form, either the schedule, remote directory
 * or sync scope form. The child form's result is written back into the view model's SyncModel,
 * ESSyncSetting or the grid. Any exception raised while handling a message is shown as an error
 * message.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using DorreRen.Messenger;
using DorreRen.Models;
using DorreRen.Public;
using DorreRen.ViewModels;
using MsBox.Avalonia.Enums;
using System;
using System.Threading.Tasks;

namespace DorreRen.Views
{
    public partial class frm_Sync : frm_Base
    {
        public frm_Sync()
        {
            InitializeComponent();
            DataContext = new SyncViewModel();
            // The grid handlers are attached only once the form has loaded, so grid events raised
            // before that never reach the view model.
            Loaded += (s, e) =>
            {
                grd.AddHandler(UC_DataGrid.CellEditEndedEvent, grd_CellEditEndedHandler);
                grd.AddHandler(UC_DataGrid.PopUpButtonClickEvent, grd_PopUpButtonClickHandler);
                grd.AddHandler(UC_DataGrid.PopClearButtonClickEvent, grd_PopClearButtonClickHandler);
            };
        }

        /// <summary>
        /// Both grid references must be set before Init runs. The method waits for the modal dialog
        /// to close and then returns the DialogResult that was set while it was open.
        /// </summary>
        public async Task<DialogResult> ShowAndReturn(Window owner, string db, string appName)
        {
            ((SyncViewModel)DataContext).grdScope = grdScope;
            ((SyncViewModel)DataContext).grd = grd;
            ((SyncViewModel)DataContext).Init(db, appName);
            await ShowDialog(owner);
            return DialogResult;
        }


        private async void grd_PopClearButtonClickHandler(object? sender, PopClearButtonClickEventArgs e)
        {
            ((SyncViewModel)DataContext).PopClear(e.r, e.c);
        }


        private async void grd_PopUpButtonClickHandler(object? sender, PopUpButtonClickEventArgs e)
        {
            ((SyncViewModel)DataContext).PopUp(e.r, e.c);
        }

        private async void grd_CellEditEndedHandler(object? sender, CellEditEndedEventArgs e)
        {
            ((SyncViewModel)DataContext).CellEditEnded(e.Row.Index, e.Column.DisplayIndex);
        }

        /// <summary>
        /// Each change sends the box's text through PubHelper.RemoveNonNum and writes the result
        /// back, so the box holds only what that helper keeps.
        /// </summary>
        private void OnNumTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            TextBox? txt = (TextBox?)sender;
            if (txt != null)
            {
                txt.Text = PubHelper.RemoveNonNum(txt.Text);
            }
        }


        private async void OnRoleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that arrives before the form has loaded runs InitPage. After
            // loading, the same event runs RoleSelectionChanged.
            if (!IsLoaded)
            {
                ((SyncViewModel)DataContext).InitPage();
            }
            else
            {
                ((SyncViewModel)DataContext).RoleSelectionChanged();
            }
        }

        private void OnServerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SyncViewModel)DataContext).ServerSelectionChanged();
        }


        /// <summary>
        /// When the combo box's text input loses focus, its text goes to AddServerList. Senders
        /// that are not a TextBox are ignored.
        /// </summary>
        private void OnComboBoxInputLostFocus(object? sender, RoutedEventArgs e)
        {
            TextBox? c = sender as TextBox;
            if (c != null)
            {
                ((SyncViewModel)DataContext).AddServerList(c.Text);
            }
        }

        protected async override void DoOperate(WinMessage m)
        {
            try
            {
                if (m == null)
                    return;


                if (m.Command == CESEnum_WinMessageCommand.ConfirmMessage)
                {
                    // The chosen button and the prompt text are both passed to AfterConfirm.
                    var result = await ShowConfirmMessage(((MessageInfo)m.Data).Text, ((MessageInfo)m.Data).Title, ((MessageInfo)m.Data).ButtonType, ((MessageInfo)m.Data).IconType);
                    ((SyncViewModel)DataContext).AfterConfirm(result, ((MessageInfo)m.Data).Text);
                }
                else if (m.Command == CESEnum_WinMessageCommand.OpenForm)
                {
                    // frmTyp picks the child form. frmData is used only by the remote directory
                    // branch, which passes its ToString value on.
                    Type frmTyp = (Type)PubHelper.GetPropertyValue(m.Data, "frmTyp");
                    object frmData = PubHelper.GetPropertyValue(m.Data, "frmData");

                    if (frmTyp == typeof(frm_Schedule))
                    {
                        frm_Schedule d = new frm_Schedule();
                        await d.ShowAndReturn(this, ((SyncViewModel)DataContext).Schedule);

                        // The schedule description is copied into SyncModel.Sche only when the
                        // schedule form closes with OK.
                        if (d.DialogResult == DialogResult.OK)
                        {
                            ((SyncViewModel)DataContext).SyncModel.Sche = ((ScheduleViewModel)d.DataContext).ScheDesc;
                        }
                    }
                    else if (frmTyp == typeof(frm_RemoteDir))
                    {
                        SyncModel oSyncModel = ((SyncViewModel)DataContext).SyncModel;
                        string path = "";
                        frm_RemoteDir d = new frm_RemoteDir();
                        // int.Parse throws on a port that is not numeric, and that exception ends
                        // up in the catch below as an error message.
                        await d.ShowAndReturn(this, oSyncModel.Ip, int.Parse(oSyncModel.Port), oSyncModel.Login, frmData.ToString());
                        path = ((RemoteDirViewModel)d.DataContext).SelPath;

                        // A null or empty selected path leaves SyncModel.Path unchanged.
                        if (string.IsNullOrEmpty(path))
                            return;

                        ((SyncViewModel)DataContext).SyncModel.Path = path;
                    }
                    else if (frmTyp == typeof(frm_SyncScope))
                    {
                        // Column 4 of the current row must hold an integer id. The scope form
                        // works on oESSubscribe, which is assigned back to the view model whatever
                        // the dialog result.
                        int id = int.Parse(grd.GetValText(grd.CurrentRowIndex, 4));
                        ESSyncSetting oESSubscribe = ((SyncViewModel)DataContext).ESSyncSetting;
                        frm_SyncScope d = new frm_SyncScope();
                        await d.ShowAndReturn(this, id, oESSubscribe);
                        ((SyncViewModel)DataContext).ESSyncSetting = oESSubscribe;
                        if (d.DialogResult == DialogResult.OK)
                        {
                            // On OK, column 3 of every row is rewritten from the scope stored
                            // under that row's column 4 id. A null scope shows resource R69729,
                            // and any other scope shows its RtNames() text.
                            for (int i = 0; i < grd.RowCount; i++)
                            {
                                id = int.Parse(grd.GetValText(i, 4));
                                ESSubscribeScopes? objScope = oESSubscribe.Scopes[id];

                                if (objScope == null)
                                {
                                    grd.SetVal(i, 3, ResourceControl.LoadResString("R69729", "全部"));
                                }
                                else
                                {
                                    grd.SetVal(i, 3, objScope.RtNames());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message is shown, and the form stays open.
                await ShowErrorMessage(ex.Message);
            }
        }
    }
}
