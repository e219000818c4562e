/*
 * Backs a schedule editing dialog by copying an ESSchedule into a bindable ScheduleModel and
 * writing the edited values back when the user confirms. Init must run first: it fills the
 * month-day and interval-unit lists, then either shows an existing schedule through ShowSchedule
 * or starts a new one. Ok runs Valid, packs the checkbox and list choices into the schedule's
 * strings and numbers, and stores them on the same ESSchedule object. Any exception in that path
 * is shown as an error message. The four CheckedChanged handlers keep the end-time and run-count
 * inputs enabled only for the option that is currently active.
 */
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Security.Principal;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorreRen.Public;
using DorreRen.Views;
using MsBox.Avalonia;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.Formula.Functions;
using static System.Net.Mime.MediaTypeNames;
using Button = Avalonia.Controls.Button;

namespace DorreRen.ViewModels
{
    public partial class ScheduleViewModel : ViewModelBase
    {
        /// <summary>
        /// Schedule being edited; Ok writes into this same object, so the caller sees the changes
        /// on the instance it passed to Init.
        /// </summary>
        private ESSchedule m_oSchedule;

        /// <summary>
        /// Bindable state for the view; the lists it holds are filled by Init and indexed by
        /// ShowSchedule.
        /// </summary>
        [ObservableProperty]
        DorreRen.Models.ScheduleModel _ScheduleModel = new DorreRen.Models.ScheduleModel();

        public string ScheDesc
        {
            get
            {
                // Throws if Init has not been called.
                return m_oSchedule.Description();
            }
        }


        public ScheduleViewModel()
        {

        }

        /// <summary>
        /// Each call appends to the lists again, so Init is meant to run once per view model; a
        /// null schedule gets a fresh ESSchedule with interval "1".
        /// </summary>
        public void Init(ESSchedule schedule)
        {
            this.m_oSchedule = schedule;
            //初始化月份下拉框
            ScheduleModel.MonthDayList.Add(new DorreRen.Models.ComboBoxKeyValue(0, ResourceControl.LoadResString(5723, "月末")));
            // Adds keys 1 to 30 after the month-end entry with key 0, so each item's list index
            // equals its key; ShowSchedule and Ok rely on this.
            for (int i = 1; i < 31; i++)
            {
                ScheduleModel.MonthDayList.Add(new DorreRen.Models.ComboBoxKeyValue(i, i));
            }
            // Index 1 is day 1, the default for a new schedule.
            ScheduleModel.MonthDayListSelected = ScheduleModel.MonthDayList[1];
            //初始化小时、分钟下拉框
            ScheduleModel.ValUnitList.Add(new DorreRen.Models.ComboBoxKeyValue(0, ResourceControl.LoadResString(5738, "小时")));
            ScheduleModel.ValUnitList.Add(new DorreRen.Models.ComboBoxKeyValue(1, ResourceControl.LoadResString(5739, "分钟")));
            // Key 0 means hours and key 1 means minutes; Valid and Ok use these keys to scale the
            // interval.
            ScheduleModel.ValUnitListSelected = ScheduleModel.ValUnitList[0];


            if (this.m_oSchedule != null)
            {
                ShowSchedule();    //显示Schedule
            }
            else
            {
                this.m_oSchedule = new ESSchedule();
                ScheduleModel.Interval = "1";
            }
        }

        /// <summary>
        /// Maps the stored schedule onto the model: cycle radio, week mask, month day, then the
        /// once-per-day or many-times-per-day block.
        /// </summary>
        private void ShowSchedule()
        {
            //周期 选项
            switch (this.m_oSchedule.Cycle)
            {
                case CESEnum_TimeUnit.eUDay:
                    ScheduleModel.DayChecked = true;
                    break;
                case CESEnum_TimeUnit.eUWeek:
                    ScheduleModel.WeekChecked = true;
                    break;
                case CESEnum_TimeUnit.eUMonth:
                    ScheduleModel.MonthChecked = true;
                    break;
                case CESEnum_TimeUnit.eUQuarter:  //按月发生 一个季度
                    ScheduleModel.QuarterChecked = true;
                    // Contains does a substring test on the stored list, e.g. Months "1,3" checks
                    // M1 and M3 and leaves M2 unchecked.
                    ScheduleModel.M1Checked = m_oSchedule.Months.Contains("1");
                    ScheduleModel.M2Checked = m_oSchedule.Months.Contains("2");
                    ScheduleModel.M3Checked = m_oSchedule.Months.Contains("3");
                    break;
                default:
                    ScheduleModel.DayChecked = true;
                    break;
            }
            ScheduleModel.CyleNum = m_oSchedule.CycleNum.ToString();
            //每周发生的日期
            string sWeek = m_oSchedule.Wks;
            // The mask is read by position, 0 for Monday through 6 for Sunday, so an empty value
            // becomes seven zeros to keep the indexing in range; a shorter non-empty string would
            // throw.
            if (string.IsNullOrEmpty(sWeek))
                sWeek = "0000000";
            ScheduleModel.MondayChecked = sWeek[0] == '1';
            ScheduleModel.TuesdayChecked = sWeek[1] == '1';
            ScheduleModel.WednesdayChecked = sWeek[2] == '1';
            ScheduleModel.ThursdayChecked = sWeek[3] == '1';
            ScheduleModel.FridayChecked = sWeek[4] == '1';
            ScheduleModel.SaturdayChecked = sWeek[5] == '1';
            ScheduleModel.SundayChecked = sWeek[6] == '1';

            //每月发生的天
            ScheduleModel.MonthDayListSelected = ScheduleModel.MonthDayList[m_oSchedule.MonthDay];

            //设定时间安排 选项
            if (m_oSchedule.TimesOneDay == 1)
            {
                ScheduleModel.OneTimeChecked = true;
                ScheduleModel.StartTimeOnce = m_oSchedule.StartTime == DateTime.MinValue ? new TimeSpan(DateTime.MinValue.Ticks) : new TimeSpan(m_oSchedule.StartTime.Ticks);

                ScheduleModel.MoreTimeChecked = false;
                ScheduleModel.EndTimeMoreEnable = false;
                ScheduleModel.TimesEnable = false;
            }
            else
            {
                ScheduleModel.MoreTimeChecked = true;
                ScheduleModel.StartTimeMore = m_oSchedule.StartTime == DateTime.MinValue ? new TimeSpan(DateTime.MinValue.Ticks) : new TimeSpan(m_oSchedule.StartTime.Ticks);

                ScheduleModel.OneTimeChecked = false;
                // With no stored end time, the range end defaults to 23:59:59.
                ScheduleModel.EndTimeMore = m_oSchedule.EndTime == DateTime.MinValue ? new TimeSpan(23, 59, 59) : new TimeSpan(m_oSchedule.EndTime.Ticks);

                // A non-zero run count selects the "number of runs" option; zero selects the "end
                // time" option. Only the chosen input is enabled.
                if (m_oSchedule.Times != 0)
                {
                    ScheduleModel.TimesEnable = true;
                    ScheduleModel.EndTimeChecked = false;
                    ScheduleModel.TimesChecked = true;
                }
                else
                {
                    ScheduleModel.EndTimeMoreEnable = true;
                    ScheduleModel.EndTimeChecked = true;
                    ScheduleModel.TimesChecked = false;
                }

            }

            // A stored interval of 0 is shown as 1 so the field never starts at zero.
            ScheduleModel.Interval = m_oSchedule.Interval == 0 ? "1" : m_oSchedule.Interval.ToString();
            ScheduleModel.Times = m_oSchedule.Times > 0 ? m_oSchedule.Times.ToString() : "0";
            // ValUnit is used as an index into the two-item unit list, so only 0 or 1 is valid
            // here.
            ScheduleModel.ValUnitListSelected = ScheduleModel.ValUnitList[m_oSchedule.ValUnit];

        }

        [RelayCommand]
        internal void Ok()
        {
            // Parse failures in Valid or in the parsing below, such as a non-numeric interval or
            // run count, are caught here and shown as a message.
            try
            {
                string sWk;
                if (!Valid()) return;
                // Builds the seven-character week mask Monday first, e.g. only Monday and Friday
                // gives "1000100".
                sWk = ScheduleModel.MondayChecked ? "1" : "0";
                sWk += ScheduleModel.TuesdayChecked ? "1" : "0";
                sWk += ScheduleModel.WednesdayChecked ? "1" : "0";
                sWk += ScheduleModel.ThursdayChecked ? "1" : "0";
                sWk += ScheduleModel.FridayChecked ? "1" : "0";
                sWk += ScheduleModel.SaturdayChecked ? "1" : "0";
                sWk += ScheduleModel.SundayChecked ? "1" : "0";

                //周期
                if (ScheduleModel.DayChecked)
                {
                    m_oSchedule.Cycle = CESEnum_TimeUnit.eUDay;
                }
                else if (ScheduleModel.WeekChecked)
                {
                    m_oSchedule.Cycle = CESEnum_TimeUnit.eUWeek;
                }
                else if (ScheduleModel.MonthChecked)
                {
                    m_oSchedule.Cycle = CESEnum_TimeUnit.eUMonth;
                }
                else if (ScheduleModel.QuarterChecked)
                {
                    m_oSchedule.Cycle = CESEnum_TimeUnit.eUQuarter;

                    // Joins the picked months and trims the trailing comma, e.g. M1 and M3 give
                    // "1,3,", which becomes "1,3".
                    m_oSchedule.Months = ScheduleModel.M1Checked ? "1," : "";
                    m_oSchedule.Months += ScheduleModel.M2Checked ? "2," : "";
                    m_oSchedule.Months += ScheduleModel.M3Checked ? "3," : "";
                    m_oSchedule.Months = m_oSchedule.Months.Trim(',');
                }
                m_oSchedule.CycleNum = int.Parse(ScheduleModel.CyleNum.Trim());
                m_oSchedule.Wks = sWk;
                m_oSchedule.MonthDay = int.Parse(ScheduleModel.MonthDayListSelected.key.ToString());

                //设定时间安排
                DateTime oStart, dtNow = DateTime.Now;
                // Only the time of day from the picker is kept; the date part is today's date.
                if (ScheduleModel.OneTimeChecked)
                {
                    m_oSchedule.TimesOneDay = 1;
                    oStart = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, ScheduleModel.StartTimeOnce.Hours, ScheduleModel.StartTimeOnce.Minutes, ScheduleModel.StartTimeOnce.Seconds);
                }
                else
                {
                    m_oSchedule.TimesOneDay = 0;
                    oStart = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, ScheduleModel.StartTimeMore.Hours, ScheduleModel.StartTimeMore.Minutes, ScheduleModel.StartTimeMore.Seconds);
                    m_oSchedule.EndTime = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, ScheduleModel.EndTimeMore.Hours, ScheduleModel.EndTimeMore.Minutes, ScheduleModel.EndTimeMore.Seconds);
                    if (ScheduleModel.TimesChecked)   //选中执行次数
                    { 
                        // In run-count mode the end time is forced to 23:59:59 today, overwriting
                        // the value set just above.
                        m_oSchedule.EndTime = oStart.Date.AddDays(1).AddSeconds(-1);
                    }
                }
                m_oSchedule.StartTime = oStart;


                m_oSchedule.Interval = int.Parse(ScheduleModel.Interval.Trim());
                m_oSchedule.ValUnit = int.Parse(ScheduleModel.ValUnitListSelected.key.ToString());
                // A run count is stored only for the many-times-per-day option with "number of
                // runs" chosen; every other case stores 0.
                m_oSchedule.Times = (ScheduleModel.MoreTimeChecked && ScheduleModel.TimesChecked) ? int.Parse(ScheduleModel.Times) : 0;
                SendWinMessageOk();
            }
            catch (Exception err)
            {
                ShowErrorMessage(err.Message);
            }



        }

        /// <summary>
        /// Checks run in order and stop at the first failure, showing its message and returning
        /// false; the once-per-day option has no time checks.
        /// </summary>
        private bool Valid()
        {
            //输入的时间周期
            if (!Global.IsNumeric(ScheduleModel.CyleNum.Trim()))
            {
                ShowErrorMessage(ResourceControl.LoadResString(5725, "请输入间隔周期。"));

                return false;
            }
            // Compares the trimmed text exactly, so "00" passes this check.
            if (ScheduleModel.CyleNum.Trim() == "0")
            {
                ShowErrorMessage(ResourceControl.LoadResString(5728, "间隔周期必须大于0"));

                return false;
            }
            //每周发生日期，至少要选中一天
            string sWeek = "";
            sWeek = ScheduleModel.MondayChecked ? "1" : "0";
            sWeek += ScheduleModel.TuesdayChecked ? "1" : "0";
            sWeek += ScheduleModel.WednesdayChecked ? "1" : "0";
            sWeek += ScheduleModel.ThursdayChecked ? "1" : "0";
            sWeek += ScheduleModel.FridayChecked ? "1" : "0";
            sWeek += ScheduleModel.SaturdayChecked ? "1" : "0";
            sWeek += ScheduleModel.SundayChecked ? "1" : "0";
            // The week mask is only required when the weekly cycle is chosen.
            if (ScheduleModel.WeekChecked && sWeek == "0000000")
            {
                ShowErrorMessage(ResourceControl.LoadResString(5726, "请选中在星期几发生。"));

                return false;
            }
            //按月发生要至少选择一个月
            if (ScheduleModel.QuarterChecked && !ScheduleModel.M1Checked
                && !ScheduleModel.M2Checked && !ScheduleModel.M3Checked)
            {
                ShowErrorMessage(ResourceControl.LoadResString(5747, "请选中在第几个月发生。"));

                return false;
            }
            //开始结束时间，执行次数
            DateTime dtNow = DateTime.Now;
            if (ScheduleModel.MoreTimeChecked)
            {
                // && binds tighter than ||, so this rejects more than 12 hours or more than 720
                // minutes, both 12 hours. Interval is parsed without a numeric check, so bad text
                // throws into Ok's catch.
                if (int.Parse(ScheduleModel.ValUnitListSelected.key.ToString()) == 0
                    && int.Parse(ScheduleModel.Interval.Trim()) > 12
                    || int.Parse(ScheduleModel.ValUnitListSelected.key.ToString()) == 1
                    && int.Parse(ScheduleModel.Interval.Trim()) > 720)
                {
                    ShowErrorMessage(ResourceControl.LoadResString(5740, "时间间隔不能超过12小时"));

                    return false;
                }
                DateTime oStart = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, ScheduleModel.StartTimeMore.Hours, ScheduleModel.StartTimeMore.Minutes, ScheduleModel.StartTimeMore.Seconds);
                if (ScheduleModel.EndTimeChecked)
                {
                    DateTime oEnd = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, ScheduleModel.EndTimeMore.Hours, ScheduleModel.EndTimeMore.Minutes, ScheduleModel.EndTimeMore.Seconds);
                    // Compares times on the same day; an equal start and end are allowed.
                    if (oStart.CompareTo(oEnd) > 0)
                    {
                        ShowErrorMessage(ResourceControl.LoadResString(5748, "结束时间不能早于开始时间"));

                        return false;
                    }
                }
                else
                {
                    // At least two runs are needed for the many-times-per-day option.
                    if (!Global.IsNumeric(ScheduleModel.Times.Trim()) || int.Parse(ScheduleModel.Times.Trim()) < 2)
                    {
                        ShowErrorMessage(ResourceControl.LoadResString("R5751","请输入执行次数"));                        

                        return false;
                    }
                    int iTimes = int.Parse(ScheduleModel.Times.Trim());
                    // Converts the interval to minutes, e.g. 2 hours gives 120.
                    int dwMinute = int.Parse(ScheduleModel.Interval.Trim()) * (int.Parse(ScheduleModel.ValUnitListSelected.key.ToString()) == 0 ? 60 : 1);
                    // Rejects counts whose last run falls at or after midnight, e.g. a 20:00
                    // start, 120-minute interval and 3 runs puts the last run at 00:00 the next
                    // day.
                    if (oStart.AddMinutes(dwMinute * (iTimes - 1)) >= oStart.Date.AddDays(1))
                    {
                        // Integer division of the seconds left in the day; for the example above,
                        // (86400 - 72000) / 60 / 120 = 2, which is put into the message.
                        int maxTimes = (86400 - ((ScheduleModel.StartTimeMore.Hours * 60 + ScheduleModel.StartTimeMore.Minutes) * 60 + ScheduleModel.StartTimeMore.Seconds)) / 60 / dwMinute;
                        ShowErrorMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString("R5752","当前的时间间隔最大执行次数为 @ 次"), new string[] { maxTimes.ToString() }));                        
                        return false;
                    }
                }
            }
            return true;
        }

        [RelayCommand]
        private void Cancel()
        {
            SendWinMessageCancel();
        }

        /// <summary>
        /// 在一天一次执行 选中之后调用
        /// </summary>
        /// <param name="isChecked"></param>
        public void OneTimeCheckedChanged(bool isChecked)
        {
            // Selecting once-per-day disables both inputs; clearing it restores whichever of the
            // two options is checked.
            ScheduleModel.EndTimeMoreEnable = !isChecked && ScheduleModel.EndTimeChecked;
            ScheduleModel.TimesEnable = !isChecked && ScheduleModel.TimesChecked;
        }
        /// <summary>
        /// 在一天内多次执行 选中之后调用
        /// </summary>
        /// <param name="isChecked"></param>
        public void MoreTimeCheckedChanged(bool isChecked)
        {
            ScheduleModel.EndTimeMoreEnable = isChecked && ScheduleModel.EndTimeChecked;
            ScheduleModel.TimesEnable = isChecked && ScheduleModel.TimesChecked;
        }
        /// <summary>
        /// 时间段
        /// </summary>
        /// <param name="isChecked"></param>
        public void EndTimeCheckedChanged(bool isChecked)
        {
            // End time and run count are exclusive choices, so exactly one input is enabled, and
            // only when the many-times-per-day option is selected.
            ScheduleModel.EndTimeMoreEnable = ScheduleModel.MoreTimeChecked && isChecked;
            ScheduleModel.TimesEnable = ScheduleModel.MoreTimeChecked && !isChecked;
        }
        /// <summary>
        /// 执行次数
        /// </summary>
        /// <param name="isChecked"></param>
        public void TimesCheckedChanged(bool isChecked)
        {
            // Mirrors EndTimeCheckedChanged with the roles reversed.
            ScheduleModel.EndTimeMoreEnable = ScheduleModel.MoreTimeChecked && !isChecked;
            ScheduleModel.TimesEnable = ScheduleModel.MoreTimeChecked && isChecked;
        }

    }

}
