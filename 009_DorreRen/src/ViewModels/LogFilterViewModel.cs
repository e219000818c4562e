/*
 * View model for the system log filter dialog. Init copies set dates from an existing filter,
 * treating DateTime.MinValue as unset. Ok writes either the date range and description or cleared
 * values into the public Filter, then tells the view to close with OK.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeltaTra;
using DorreRen.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorreRen.ViewModels
{
    public partial class LogFilterViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the result; it is a separate object from the one passed to Init, so any field Ok
        /// leaves alone keeps this instance's value.
        /// </summary>
        public CESType_FilterSysLog Filter = new CESType_FilterSysLog();

        #region 页面绑定属性
        [ObservableProperty]
        private bool _ShowAll;
        [ObservableProperty]
        private DateTime _StartDate = DateTime.Now.Date;
        [ObservableProperty]
        private DateTime _EndDate = DateTime.Now.Date;
        [ObservableProperty]
        private string _Desc = "";
        #endregion

        public LogFilterViewModel()
        {
        }

        public void Init(CESType_FilterSysLog filter)
        {
            // MinValue means the bound is unset, so the default of today is kept.
            if (filter.StartDate != DateTime.MinValue)
            {
                this.StartDate = filter.StartDate;
            }
            if (filter.EndDate != DateTime.MinValue)
            {
                this.EndDate = filter.EndDate;
            }
        }

        #region 页面接收命令
        [RelayCommand]
        internal void Ok()
        {
            try
            {
                // 先检查数据有效性
                if (this.ShowAll == false)
                {
                    // .Date drops the time part, leaving whole days.
                    this.Filter.StartDate = this.StartDate.Date;
                    this.Filter.EndDate = this.EndDate.Date;
                    // A blank description leaves Filter.Desc unchanged.
                    if (string.IsNullOrEmpty(this.Desc.Trim()) == false)
                        this.Filter.Desc = this.Desc.Trim();
                }
                else
                {
                    // Show all clears every criterion, using the same MinValue marker that Init
                    // treats as unset.
                    this.Filter.StartDate = DateTime.MinValue;
                    this.Filter.EndDate = DateTime.MinValue;
                    this.Filter.Desc = "";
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
        #endregion
    }
}
