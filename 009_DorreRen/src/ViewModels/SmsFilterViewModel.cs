/*
 * Collects SMS query conditions in a dialog and copies them into the public Filter object when the
 * user confirms. Init seeds the date pickers from an existing filter. Ok rewrites every Filter
 * field and signals the window. Cancel signals the window without touching Filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 短信查询条件设置
    /// </summary>
    public partial class SmsFilterViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _ShowAll;
        [ObservableProperty]
        private DateTime _StartDate = DateTime.Now.Date;
        [ObservableProperty]
        private DateTime _EndDate = DateTime.Now.Date;
        [ObservableProperty]
        private string _ReceiverNumber = "";
        [ObservableProperty]
        private string _Content = "";
        public cCESType_FilterSmQ Filter = new cCESType_FilterSmQ();

        public SmsFilterViewModel()
        {
        }

        /// <summary>
        /// Copies only dates that are set, because DateTime.MinValue, which Ok writes when ShowAll
        /// is on, keeps today as the default. ShowAll, ReceiverNumber and Content are not restored
        /// from the filter.
        /// </summary>
        public void Init(cCESType_FilterSmQ filter)
        {
            if (filter.StartTime != DateTime.MinValue)
            {
                StartDate = filter.StartTime;
            }
            if (filter.EndTime != DateTime.MinValue)
            {
                EndDate = filter.EndTime;
            }
        }

        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // All four fields are cleared first, so a ShowAll confirmation leaves empty
                // strings and MinValue rather than values from an earlier call.
                Filter.ReceiverNumber = "";
                Filter.StartTime = DateTime.MinValue;
                Filter.EndTime = DateTime.MinValue;
                Filter.Content = "";
                if (!ShowAll)
                {
                    Filter.ReceiverNumber = ReceiverNumber.Trim();
                    // Only the date part is kept, so a StartDate and EndDate on the same day both
                    // become that day at midnight.
                    Filter.StartTime = StartDate.Date;
                    Filter.EndTime = EndDate.Date;
                    Filter.Content = Content.Trim();
                }
                SendWinMessageOk();
            }
            catch (Exception e)
            {
                ShowErrorMessage(e.Message);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();

        }

    }
}
