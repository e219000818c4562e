/*
 * Holds the timing rules of an automatic task and turns them into readable text or into the next
 * run time. One group of fields (Cycle, CycleNum, Wks, MonthDay, Months and the custom fields)
 * decides which dates qualify; another (StartTime, EndTime, Interval, ValUnit, TimesOneDay, Times)
 * decides the clock times within a qualifying day. Description builds resource messages for both
 * parts. GetNextTime first picks a candidate date for the cycle and asks GetExecTimeOneDay for
 * that date's first run after the given moment. When all of that day's runs are past, it pushes
 * the result one cycle forward.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ZENMEFEN.ESCore;

namespace ZENMEFEN.ESCore
{
    /// <summary>
    /// 计划时间
    /// </summary>
    /// <remarks></remarks>
    public class ESSchedule:BOItem
    {
        #region 计划时间
        #region 属性
        /// <summary>
        /// Selects the branch in both Description and GetNextTime; a value that GetNextTime's
        /// switch does not handle leaves its result at DateTime.MinValue.
        /// </summary>
        public CESEnum_TimeUnit Cycle
        {
            get;
            set;
        }
        /// <summary>
        /// Number of cycle units between runs. Depending on Cycle, GetNextTime adds CycleNum days,
        /// 7 × CycleNum days, CycleNum months or 3 × CycleNum months. The constructor sets it to 1.
        /// </summary>
        public int CycleNum
        {
            get;
            set;
        }
        /// <summary>
        /// Seven '0'/'1' flags read by position; GetNextTime treats index 0 as Monday through index
        /// 6 as Sunday. The weekly branch needs at least one '1', because it reads the first
        /// matching date.
        /// </summary>
        public string? Wks
        {
            get;
            set;
        }
        /// <summary>
        /// Day of month for monthly, quarterly and custom-monthly runs. 0 means the last day, and a
        /// day beyond the month's length is clamped to its last day, e.g. 31 in April gives the
        /// 30th.
        /// </summary>
        public int MonthDay
        {
            get;
            set;
        }
        /// <summary>
        /// 一天内启动的次数
        /// </summary>
        public int TimesOneDay
        {
            // When this is nonzero, GetExecTimeOneDay keeps only the StartTime run. Description
            // switches to the single-time text only when it equals exactly 1.
            get;
            set;
        }
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime
        {
            get;
            set;
        }
        /// <summary>
        /// 截至时间
        /// </summary>
        public DateTime EndTime
        {
            // Only its time of day matters. It ends the daily run list when Times and TimesOneDay
            // are both 0, and a run falling exactly on EndTime still counts.
            get;
            set;
        }
        /// <summary>
        /// 计划的时间间隔
        /// </summary>
        public int Interval
        {
            get;
            set;
        }
        /// <summary>
        /// 单位：0－小时，1－分钟
        /// </summary>
        public int ValUnit
        {
            // GetExecTimeOneDay steps Interval hours when this is 0 and Interval minutes for any
            // other value.
            get;
            set;
        }
        /// <summary>
        /// 月份切分字符串：1,2,3
        /// </summary>
        public string? Months
        {
            // GetNextTime tests it with Contains for the digits 1, 2 and 3, meaning the first,
            // second and third month of a quarter; the quarterly branch needs at least one of
            // them.
            get;
            set;
        }
        /// <summary>
        /// 自定义基准时间
        /// </summary>
        public DateTime BaseTime
        {
            get;
            set;
        }
        /// <summary>
        /// 间隔
        /// </summary>
        public int CustomInterval
        {
            // 0 makes the custom cycle a single run on BaseTime's date; any other value is the
            // step in CustomUnit units.
            get;
            set;
        }
        /// <summary>
        /// 单位
        /// </summary>
        public int CustomUnit
        {
            // Compared with the int values of tuDay and tuMonth. Any other value leaves
            // GetNextTime's custom result at DateTime.MinValue and adds nothing to Description
            // after the comma.
            get;
            set;
        }
        /// <summary>
        /// 一天内执行的次数
        /// </summary>
        public int Times
        {
            // Caps the number of runs in one day; 0 means no cap, and then EndTime bounds the list
            // (when TimesOneDay is also 0).
            get;
            set;
        }
        
        #endregion
        /// <summary>
        /// 构造
        /// </summary>
        public ESSchedule()
        {
            // All seven weekdays start off, so a weekly schedule needs at least one flag set
            // before GetNextTime is called.
            Wks = "0000000";
            Months = string.Empty;
            CycleNum = 1;
        }

        internal override void AfterSave_()
        {
        }
        /// <summary>
        /// 说明
        /// </summary>
        /// <returns></returns>
        public string Description()
        {
            // A Cycle whose underlying value is 0 yields an empty description, and the time part
            // is skipped too.
            if (Cycle == 0)
            {
                return "";
            }

            string strWeek = "";
            string strDayOfWeek = "";
            string strTime = "";
            switch (Cycle)
            {
                case CESEnum_TimeUnit.tuDay:
                    {
                        strDayOfWeek = GetErrMsg(3201,CycleNum.ToString());
                        break;
                    }
                case CESEnum_TimeUnit.tuWeek:
                    {
                        // Walks the seven Wks flags in order and hands the resource name of each
                        // set day to Pubfunc.f_appItemToList, which builds strWeek through its ref
                        // argument.
                        for (var i = 1; i <= 7; i++)
                        {
                            if (Wks[i - 1] == '1')
                            {
                                Pubfunc.f_appItemToList(ResourceExternal.Name((int)(3206 + i)), ref strWeek);
                            }
                        }
                        strDayOfWeek = GetErrMsg(3202, CycleNum.ToString(), strWeek);
                        break;
                    }
                case CESEnum_TimeUnit.tuMonth:
                    {
                        // MonthDay 0 picks the message without a day number, matching its last-day
                        // meaning in GetNextTime.
                        if (MonthDay == 0)
                        {
                            strDayOfWeek = GetErrMsg(3204, CycleNum.ToString());
                        }
                        else
                        {
                            strDayOfWeek = GetErrMsg(3203, CycleNum.ToString(), MonthDay.ToString());
                        }

                        break;
                    }
                case CESEnum_TimeUnit.tuQuarter:
                    {
                        if (MonthDay == 0)
                        {
                            strDayOfWeek = GetErrMsg(3220, CycleNum.ToString(), Months);
                        }
                        else
                        {
                            strDayOfWeek = GetErrMsg(3219, CycleNum.ToString(), Months, MonthDay.ToString());
                        }
                        break;
                    }
                case CESEnum_TimeUnit.tuCustom:
                    {
                        // The custom text always starts with BaseTime's date and a comma; only the
                        // day and month units add a repeat phrase after it.
                        strDayOfWeek = GetErrMsg(3221, BaseTime.ToString("yyyy/MM/dd")) + ",";
                        if (CustomInterval == 0)
                        {
                            strDayOfWeek += ResourceExternal.LoadResString("R3222", "仅一次");
                        }
                        else
                        {
                            switch (CustomUnit)
                            {
                                case (int)CESEnum_TimeUnit.tuDay:
                                    {
                                        strDayOfWeek += GetErrMsg(3201, CustomInterval.ToString());
                                        break;
                                    }
                                case (int)CESEnum_TimeUnit.tuMonth:
                                    {
                                        if (MonthDay == 0)
                                        {
                                            strDayOfWeek += GetErrMsg(3204, CustomInterval.ToString());
                                        }
                                        else
                                        {
                                            strDayOfWeek += GetErrMsg(3203, CustomInterval.ToString(), MonthDay.ToString());
                                        }
                                        break;
                                    }
                            }

                        }
                        break;
                    }
            }

            //1:   在 @ 天内,       2:  从 @ 开始，或者 @ 之前一次，       3:  从 @ 开始，执行 @ 次，每隔 @ 一次
            if (TimesOneDay == 1)
            {
                strTime = GetErrMsg(3205, StartTime.ToString("HH:mm:ss"));
            }
            else
            {
                // Without a Times cap the text shows the start-to-end window and the step. The
                // step's unit text comes from adding ValUnit to message id 3217. With a cap, the
                // text shows the start, the count and the step instead.
                if (Times == 0)
                {
                    strTime = GetErrMsg(3206, StartTime.ToString("HH:mm:ss"), EndTime.ToString("HH:mm:ss"),
                                        Interval + " " + GetErrMsg(3217 + ValUnit));
                }
                else
                {
                    strTime = ResourceExternal.ErrMsg(ResourceExternal.LoadResString("R3223", "从 @ 开始，执行 @ 次，每隔 @ 一次"),
                                    StartTime.ToString("HH:mm:ss"), Times.ToString(), Interval + " " + GetErrMsg(3217 + ValUnit));
                }
            }

            // The date rule and the time rule go on two lines joined by Environment.NewLine.
            return strDayOfWeek + Environment.NewLine + strTime;
        }
        /// <summary>
        /// 获得指定日期的执行时间
        /// </summary>
        /// <param name="nowTime"></param>
        /// <param name="dTempDate"></param>
        /// <returns></returns>
        private DateTime GetExecTimeOneDay(DateTime nowTime, DateTime dTempDate)
        {
            // Collects every run on dTempDate, then returns the first one later than nowTime. When
            // all are past it returns the day's first run, so the caller sees dTime <= nowTime and
            // moves it by a cycle. Example: StartTime 08:00:30, Interval 2, ValUnit 0, Times 0,
            // TimesOneDay 0, EndTime 12:00:00 gives 08:00:30 and 10:00:30, because 12:00:30 passes
            // the end. At nowTime 09:00 it returns 10:00:30; at 13:00 it returns 08:00:30.
            List<DateTime> lstExecTime = new List<DateTime>();
            DateTime dTime = DateTime.MinValue;
            // Minutes since midnight; the seconds are added back per entry so every run keeps
            // StartTime's second.
            int startMinute = StartTime.Hour * 60 + StartTime.Minute;

            // Stopping at minute 1440 keeps runs from spilling into the next day. When a cap is
            // set, the loop also stops once Times entries exist.
            for (int i = startMinute; (i < 1440 && (Times == 0 || lstExecTime.Count < Times)); )
            {
                //增加秒
                DateTime dTempTime = dTempDate.AddMinutes(i).AddSeconds(StartTime.Second);
                //增加执行次数限制，如果是启动次数不及时间，就不加
                if (Times == 0 && TimesOneDay == 0)
                {
                    // Compares seconds since midnight, so EndTime's date part plays no role.
                    if (dTempTime.Hour * 60 * 60 + dTempTime.Minute * 60 + dTempTime.Second
                        > (EndTime.Hour * 60 * 60 + EndTime.Minute * 60 + EndTime.Second))
                    {
                        break;
                    }
                }

                lstExecTime.Add(dTempTime);
                // A nonzero TimesOneDay means one run per day, so only the StartTime entry is
                // kept.
                if (TimesOneDay != 0)
                {
                    break;
                }

                if (ValUnit == 0)
                {
                    i += Interval * 60;
                }
                else
                {
                    i += Interval;
                }
            }


            // Entries were added in rising order, so the first one after nowTime is the nearest
            // upcoming run.
            for (int i = 0; i < lstExecTime.Count; i++)
            {
                if (lstExecTime[i] > nowTime)
                {
                    dTime = lstExecTime[i];
                    break;
                }
            }

            if (dTime == DateTime.MinValue)
            {
                dTime = lstExecTime[0];
            }
            return dTime;
        }
        /// <summary>
        /// 根据时间
        /// </summary>
        /// <param name="nowTime"></param>
        /// <returns></returns>
        public DateTime GetNextTime(DateTime nowTime)
        {
            DateTime dTempDate = DateTime.MinValue;
            DateTime dTime = DateTime.MinValue;
            //先算执行日期 再算时间
            switch (Cycle)
            {
                case CESEnum_TimeUnit.tuDay:
                    {
                        // Daily: today is tried first; if today's runs are over, the first run
                        // moves CycleNum days ahead. For example, CycleNum 2, a run at 08:00 and
                        // now 10:00 on the 5th give 08:00 on the 7th.
                        dTempDate = new DateTime(nowTime.Year, nowTime.Month, nowTime.Day);
                        dTime = GetExecTimeOneDay(nowTime, dTempDate);

                        if (dTime <= nowTime)
                        {
                            dTime = dTime.AddDays(CycleNum);
                        }

                        break;
                    }

                case CESEnum_TimeUnit.tuWeek:
                    {
                        //先计算当前时间所在的星期几
                        //为了和设置的内容统一做预处理
                        char c = Wks[6];
                        // Moves Sunday's flag to the front. The loop then tests strTempWks[i] for
                        // i = 1..6 and strTempWks[0] for i = 7, which in both cases is Wks[i - 1].
                        string strTempWks = c + Wks.Substring(0, 6);
                        var dTempDates = new List<DateTime>();
                        for (int i = 1; i < 8; i++)
                        {
                            if ((i < 7) ? (strTempWks[i] == '1') : (strTempWks[0] == '1'))
                            {
                                // i is the weekday number, with Monday as 1 and Sunday as 7. This
                                // gives that day's date in the Monday-to-Sunday week holding
                                // nowTime, so dTempDates comes out in date order.
                                dTempDate = nowTime.Date.AddDays(i - (nowTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)nowTime.DayOfWeek));
                                dTempDates.Add(dTempDate);
                            }
                        }

                        // Picks today or the next enabled day this week. If every enabled day is
                        // already behind, it falls back to the week's first enabled day, whose run
                        // time is then in the past.
                        dTempDate = dTempDates[0];
                        foreach (DateTime item in dTempDates)
                        {
                            if (item >= nowTime.Date)
                            {
                                dTempDate = item;
                                break;
                            }
                        }
                        dTime = GetExecTimeOneDay(nowTime, dTempDate);

                        // When the chosen day's runs are over, the time of day moves to a later
                        // enabled day this week, or else to the first enabled day plus 7 ×
                        // CycleNum days. Example: with Wks "1000100" (Monday, Friday) and now a
                        // Saturday, Monday is picked and is past, and no later day exists. With
                        // CycleNum 1 the result is next Monday.
                        if (dTime <= nowTime)
                        {
                            bool bFind = false;
                            foreach (DateTime item in dTempDates)
                            {
                                if (item > nowTime.Date)
                                {
                                    dTime = new DateTime(item.Year, item.Month, item.Day, dTime.Hour, dTime.Minute, dTime.Second);
                                    bFind = true;
                                    break;
                                }
                            }

                            if (!bFind)
                            {
                                dTime = new DateTime(dTempDates[0].Year, dTempDates[0].Month, dTempDates[0].Day, dTime.Hour, dTime.Minute, dTime.Second);
                                dTime = dTime.AddDays(7 * CycleNum);
                            }
                        }
                        break;
                    }

                case CESEnum_TimeUnit.tuMonth:
                    {
                        // Adding a month and stepping back from the first of that month gives the
                        // last day of nowTime's own month, e.g. 31 in January or 30 in April. That
                        // value is used when MonthDay is 0 or too large.
                        dTempDate = nowTime.AddMonths(1);

                        //设置的值过大则调整为当月最后一天
                        int iSetMonthDay = (new DateTime(dTempDate.Year, dTempDate.Month, 1).AddDays(-1)).Day;
                        if (MonthDay > iSetMonthDay || MonthDay == 0)
                        {
                            dTempDate = new DateTime(nowTime.Year, nowTime.Month, iSetMonthDay);
                        }
                        else
                        {
                            dTempDate = new DateTime(nowTime.Year, nowTime.Month, MonthDay);
                        }

                        dTime = GetExecTimeOneDay(nowTime, dTempDate);
                        // After a passed run, AddMonths clamps to the shorter month's end and the
                        // next step restores the intended day. Example: MonthDay 0, a run at 08:00
                        // and now 23:00 on 28 Feb 2023. AddMonths(1) gives 28 Mar, and the day is
                        // reset to 31, the last day of March.
                        if (dTime <= nowTime)
                        {
                            dTime = dTime.AddMonths(CycleNum);
                            if (MonthDay == 0 || MonthDay > dTime.Day)
                            {
                                dTempDate = dTime.AddMonths(1);
                                dTime = new DateTime(dTime.Year, dTime.Month, Math.Min(MonthDay == 0 ? 32 : MonthDay, new DateTime(dTempDate.Year, dTempDate.Month, 1).AddDays(-1).Day), dTime.Hour, dTime.Minute, dTime.Second);
                            }
                        }
                        break;
                    }

                case CESEnum_TimeUnit.tuQuarter:
                    {
                        // Holds the first day of each selected month in nowTime's quarter, in
                        // order. An extra date CycleNum quarters after the first entry follows,
                        // for when all of this quarter's dates are past.
                        Queue<DateTime> q = new Queue<DateTime>();
                        for (int i = 1; i <= 3; i++)
                        {
                            if (Months.Contains(i.ToString()))
                            {
                                // (Month - 1) / 3 * 3 is the month before the quarter starts, e.g.
                                // May gives 3, so i = 1..3 map to April, May and June.
                                q.Enqueue(new DateTime(nowTime.Year, (nowTime.Month - 1) / 3 * 3 + i, 1));
                            }
                        }

                        q.Enqueue(q.Peek().AddMonths(CycleNum * 3));
                        while (q.Count > 0)
                        {
                            dTempDate = q.Dequeue();
                            dTempDate = new DateTime(dTempDate.Year, dTempDate.Month, Math.Min(MonthDay == 0 ? 32 : MonthDay, dTempDate.AddMonths(1).AddDays(-1).Day));
                            // Skips dates whose whole day lies before nowTime. Example: Months
                            // "1,3", MonthDay 15, CycleNum 1, now 20 May 10:00. The queue is 1
                            // Apr, 1 Jun and 1 Jul; 15 Apr is skipped, and 15 Jun 08:00 is later
                            // than now, so it is returned.
                            if (dTempDate.AddDays(1) < nowTime)
                            {
                                continue;
                            }
                            dTime = GetExecTimeOneDay(nowTime, dTempDate);
                            if (dTime > nowTime)
                            {
                                break;
                            }

                            // The date is today but its runs are over, so the next queued date
                            // receives the same time of day.
                            dTempDate = q.Dequeue();
                            dTempDate = new DateTime(dTempDate.Year, dTempDate.Month, Math.Min(MonthDay == 0 ? 32 : MonthDay, dTempDate.AddMonths(1).AddDays(-1).Day), dTime.Hour, dTime.Minute, dTime.Second);
                            dTime = dTempDate;
                            break;
                        }
                        break;
                    }

                case CESEnum_TimeUnit.tuCustom:
                    {
                        // The single-run case compares with the current clock rather than with
                        // nowTime.
                        DateTime dNow = DateTime.Now;
                        if (CustomInterval == 0)
                        {
                            // BaseTime's date with StartTime's clock time; if that moment has
                            // already passed, the current moment is returned instead.
                            dTime = new DateTime(BaseTime.Year, BaseTime.Month, BaseTime.Day, StartTime.Hour, StartTime.Minute, StartTime.Second);
                            if (dTime < dNow)
                            {
                                dTime = dNow;
                            }
                        }
                        else if (CustomUnit == (int)CESEnum_TimeUnit.tuDay)
                        {
                            dTempDate = new DateTime(BaseTime.Year, BaseTime.Month, BaseTime.Day);
                            // Steps from BaseTime in CustomInterval days to the first date on or
                            // after nowTime's date. With BaseTime 1 Jan, interval 3 and now 8 Jan,
                            // the steps are 1, 4, 7 and 10 Jan, so the date is 10 Jan.
                            while (dTempDate < nowTime.Date)
                            {
                                dTempDate = dTempDate.AddDays(CustomInterval);
                            }
                            dTime = GetExecTimeOneDay(nowTime, dTempDate);
                            if (dTime <= nowTime)
                            {
                                dTime = dTime.AddDays(CustomInterval);
                            }
                        }
                        else if (CustomUnit == (int)CESEnum_TimeUnit.tuMonth)
                        {
                            // Same last-day step as the monthly cycle, but taken for BaseTime's
                            // month, so the start date is BaseTime's month with MonthDay clamped.
                            dTempDate = BaseTime.AddMonths(1);
                            int iSetMonthDay = (new DateTime(dTempDate.Year, dTempDate.Month, 1).AddDays(-1)).Day;
                            if (MonthDay > iSetMonthDay || MonthDay == 0)
                            {
                                dTempDate = new DateTime(BaseTime.Year, BaseTime.Month, iSetMonthDay);
                            }
                            else
                            {
                                dTempDate = new DateTime(BaseTime.Year, BaseTime.Month, MonthDay);
                            }

                            while (dTempDate < nowTime.Date)
                            {
                                dTempDate = dTempDate.AddMonths(CustomInterval);
                                // Here the last day comes from the first of the month plus one
                                // month minus one day, so each stepped month is clamped to its own
                                // length.
                                iSetMonthDay = (new DateTime(dTempDate.Year, dTempDate.Month, 1).AddMonths(1).AddDays(-1)).Day;
                                dTempDate = new DateTime(dTempDate.Year, dTempDate.Month, MonthDay == 0 || MonthDay > iSetMonthDay ? iSetMonthDay : MonthDay);
                            }
                            dTime = GetExecTimeOneDay(nowTime, dTempDate);
                            // A passed run moves CustomInterval months on, and its day is clamped
                            // again to that month's length.
                            if (dTime <= nowTime)
                            {
                                dTime = dTime.AddMonths(CustomInterval);
                                iSetMonthDay = (new DateTime(dTime.Year, dTime.Month, 1).AddMonths(1).AddDays(-1)).Day;
                                dTime = new DateTime(dTime.Year, dTime.Month, MonthDay == 0 || MonthDay > iSetMonthDay ? iSetMonthDay : MonthDay, dTime.Hour, dTime.Minute, dTime.Second);
                            }
                        }
                        break;
                    }
            }

            return dTime;
        }
        #endregion

    }
}
