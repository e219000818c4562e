/*
 * Edits a message-queue filter through bound check boxes and a date range. Init shows an existing
 * filter in the controls, and Ok writes the chosen options into the public Filter object before
 * signalling OK. When "show all" is checked, Filter gets empty values instead.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;

namespace DorreRen.ViewModels {
    public partial class ImFilterViewModel : ViewModelBase {

        [ObservableProperty]
        bool _ShowAll;
        [ObservableProperty]
        DateTime _StartDate = DateTime.Now.Date;
        [ObservableProperty]
        DateTime _EndDate = DateTime.Now.Date;
        [ObservableProperty]
        string _Content = "";
        [ObservableProperty]
        bool _NotSendChecked = false;
        [ObservableProperty]
        bool _SuccChecked = false;
        [ObservableProperty]
        bool _ErrChecked = false;
        [ObservableProperty]
        bool _AllChecked = false;
        [ObservableProperty]
        bool _WxChecked = false;
        [ObservableProperty]
        bool _ClientChecked = false;
        [ObservableProperty]
        bool _WxEnable= true;

        /// <summary>
        /// Ok writes its result into Filter; Init reads a separate object passed in and does not
        /// touch Filter.
        /// </summary>
        public CESType_ImFilter Filter = new CESType_ImFilter();

        public ImFilterViewModel() {

        }

        public void Init(CESType_ImFilter filter ) {
            // DateTime.MinValue marks an unset date, so the dialog keeps today's date.
            if (filter.StartDate != DateTime.MinValue) {
                StartDate = filter.StartDate;
            }

            if (filter.EndDate != DateTime.MinValue) {
                EndDate = filter.EndDate;
            }

            // The flags work like radio buttons: all are cleared first, then at most one is set; a
            // state not listed in the switch leaves all three cleared.
            NotSendChecked = false;
            SuccChecked = false;
            ErrChecked = false;
            switch (filter.State) {
                case CESEnum_ImQSendState.NotSend:
                    NotSendChecked = true;
                    break;
                case CESEnum_ImQSendState.Succ:
                    SuccChecked = true;
                    break;
                case CESEnum_ImQSendState.Err:
                    ErrChecked = true;
                    break;
            }

            AllChecked = false;
            WxChecked = false;
            ClientChecked = false;
            switch (filter.Target) {
                case CESEnum_ImQTarget.All:
                    AllChecked = true;
                    break;
                case CESEnum_ImQTarget.Wx:
                    WxChecked = true;
                    break;
                case CESEnum_ImQTarget.Client:
                    ClientChecked = true;
                    break;
            }

            // Turns off the Wx option when the login's feature level is below 3.
            if (Global.g_connState.loginInfo.feature < 3) {
                WxEnable = false;
            }

            Content = filter.Content;
        }

        [RelayCommand]
        internal void Ok() {
            try {
                // Starts from the empty filter, so "show all" leaves MinValue dates, target All
                // and empty content. State is not reset here and keeps its previous value.
                Filter.StartDate = DateTime.MinValue;
                Filter.EndDate = DateTime.MinValue;
                Filter.Target = CESEnum_ImQTarget.All;
                Filter.Content = "";

                if (!ShowAll) {
                    Filter.StartDate = StartDate;
                    Filter.EndDate = EndDate;
                
                    // If several flags were set, Client wins over Wx; with neither set, the target
                    // is All.
                    if (ClientChecked) {
                        Filter.Target = CESEnum_ImQTarget.Client;
                    } else if (WxChecked) {
                        Filter.Target = CESEnum_ImQTarget.Wx;
                    }  else {
                        Filter.Target = CESEnum_ImQTarget.All;
                    }

                    // Precedence is Succ, then NotSend, then Err; if none is checked, State keeps
                    // its previous value.
                    if (SuccChecked) {
                        Filter.State = CESEnum_ImQSendState.Succ;
                    } else if (NotSendChecked) {
                        Filter.State = CESEnum_ImQSendState.NotSend;
                    } else if (ErrChecked) {
                        Filter.State = CESEnum_ImQSendState.Err;
                    }

                    Filter.Content = Content;
                }

                SendWinMessageOk("");
            } catch (Exception ex) {
                ShowErrorMessage(ex.Message);
            }
        }

        [RelayCommand]
        private void Cancel() {
            SendWinMessageCancel();
        }
    }
}
