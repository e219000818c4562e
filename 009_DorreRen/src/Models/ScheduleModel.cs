/*
 * Holds the editable recurrence settings of a scheduled task as observable fields: how often it
 * runs, which weekdays or month options apply, a cycle count, the run-time window, the interval
 * and count, and two dropdown lists. The CommunityToolkit generator turns each
 * [ObservableProperty] field into a public property that raises change notifications. That
 * property drops the leading underscore, so _DayChecked becomes DayChecked. The class must stay
 * partial for the generator to work. Nothing here ties the flags together, so callers must keep
 * the frequency choices exclusive.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace DorreRen.Models
{
    /*
     * 计划任务的每天、每周、每月、每季度设置
     * */
    public partial class ScheduleModel : BaseModel
    {
        /// <summary>
        /// By default only the daily flag is true, so a new model describes a daily task.
        /// </summary>
        [ObservableProperty]
        private bool _DayChecked = true;//每天
        [ObservableProperty]
        private bool _WeekChecked = false;//每周
        [ObservableProperty]
        private bool _MonthChecked = false;//每月
        [ObservableProperty]
        private bool _QuarterChecked = false;//每季度

        //每月
        [ObservableProperty]
        private bool _M1Checked = false;//月第一次末日
        [ObservableProperty]
        private bool _M2Checked = false;//月第二次末日
        [ObservableProperty]
        private bool _M3Checked = false;//月第三次末日

        //每周
        [ObservableProperty]
        private bool _MondayChecked = false;//周一
        [ObservableProperty]
        private bool _TuesdayChecked = false;//周二
        [ObservableProperty]
        private bool _WednesdayChecked = false;//周三
        [ObservableProperty]
        private bool _ThursdayChecked = false;//周四
        [ObservableProperty]
        private bool _FridayChecked = false;//周五
        [ObservableProperty]
        private bool _SaturdayChecked = false;//周六
        [ObservableProperty]
        private bool _SundayChecked = false;//周日

        //每季度
        [ObservableProperty]
        private string _CyleNum = "1";//周期数

        //执行时间
        [ObservableProperty]
        private bool _OneTimeChecked = true;//只有1个执行时间
        /// <summary>
        /// The defaults pick a single run time with an end time set.
        /// </summary>
        [ObservableProperty]
        private bool _MoreTimeChecked = false;//有多次时间
        [ObservableProperty]
        private bool _EndTimeChecked = true;//指定结束时间
        /// <summary>
        /// The TimeSpan fields start at zero, which is midnight, until they are assigned.
        /// </summary>
        [ObservableProperty]
        private TimeSpan _StartTimeOnce;//开始时间
        [ObservableProperty]
        private TimeSpan _StartTimeMore;//开始时间
        [ObservableProperty]
        private TimeSpan _EndTimeMore;//停止时间

        [ObservableProperty]
        private bool _EndTimeMoreEnable;
        /// <summary>
        /// 特定间隔数
        /// </summary>
        [ObservableProperty]
        private string _Interval = "1";//间隔时间
        /// <summary>
        /// Interval and Times are text, so whoever reads them must parse them to numbers.
        /// </summary>
        [ObservableProperty]
        private string _Times = "0";//次数

        [ObservableProperty]
        private bool _TimesChecked = false;
        [ObservableProperty]
        private bool _TimesEnable = false;

        //月日期下拉
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _MonthDayList = new();
        /// <summary>
        /// Both lists start empty and both selections start null until a caller fills them.
        /// </summary>
        [ObservableProperty]
        private ComboBoxKeyValue _MonthDayListSelected;

        //间隔时间单位
        [ObservableProperty]
        private ObservableCollection<ComboBoxKeyValue> _ValUnitList = new();
        [ObservableProperty]
        private ComboBoxKeyValue _ValUnitListSelected;
    }
}
