/*
 * Collects mail search conditions in a dialog and writes them to Filter when Ok is chosen, where
 * DateTime.MinValue and empty strings mean no condition.
 */
using Avalonia.Controls;
using CLDBCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DorreRen.ViewModels
{
    /// <summary>
    /// 邮件过滤ViewModel
    /// </summary>
    public partial class EmailFilterViewModel : ViewModelBase
    {
        /// <summary>
        /// 显示所有
        /// </summary>
        [ObservableProperty]
        private bool _ShowAll;

        /// <summary>
        /// 开始日期
        /// </summary>
        [ObservableProperty]
        private DateTime _StartDate = DateTime.Now.Date;


        /// <summary>
        /// 结束日期
        /// </summary>
        [ObservableProperty]
        private DateTime _EndDate = DateTime.Now.Date;


        /// <summary>
        /// 收件人
        /// </summary>
        [ObservableProperty]
        private string _MailTo = "";


        /// <summary>
        /// 邮件主题
        /// </summary>
        [ObservableProperty]
        private string _Subject = "";
        


        /// <summary>
        /// 邮件体
        /// </summary>
        [ObservableProperty]
        private string _Body = "";

        /// <summary>
        /// 邮件过滤对象
        /// </summary>
        public CESType_mailFilter Filter = new CESType_mailFilter();

        public EmailFilterViewModel()
        {
        }

        /// <summary>
        /// 初始化窗口
        /// </summary>
        /// <param name="filter">查询条件</param>
        public void Init(CESType_mailFilter filter)
        {
            // MinValue marks an unset date, so each date keeps today unless the incoming filter
            // has one. The text conditions are not copied and start empty, and the passed filter
            // object is not stored.
            if(filter.startDate != DateTime.MinValue)
            {
                StartDate = filter.startDate;
            }
            if (filter.endDate != DateTime.MinValue)
            {
                EndDate = filter.endDate;
            }
        }

        #region command
        /// <summary>
        /// 确定
        /// </summary>
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // Every field is reset first so that, with ShowAll checked, the filter carries no
                // conditions at all.
                Filter.startDate = DateTime.MinValue;
                Filter.endDate = DateTime.MinValue;
                Filter.mailTo = "";
                Filter.subject = "";
                Filter.body = "";
                if (!ShowAll)
                {
                    // Any time part of the dates is dropped and the text values are trimmed before
                    // they are stored.
                    Filter.startDate = StartDate.Date;
                    Filter.endDate = EndDate.Date;
                    Filter.mailTo = MailTo.Trim();
                    Filter.subject = Subject.Trim();
                    Filter.body = Body.Trim();
                }
                // Filter is fully set before the window is told Ok, so its values are ready when
                // the result is reported.
                SendWinMessageOk();
            }
            catch (Exception excep)
            {
                ShowErrorMessage(excep.Message);
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }
        #endregion

    }
}
