using System;
using Xunit;
using ZENMEFEN.ESCore;

public class SchedulingTests
{
    [Fact]
    public void DailyScheduleRunsAtTheNextSlotOrTomorrow()
    {
        var s = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, StartTime = new DateTime(2000, 1, 1, 8, 0, 0),
            EndTime = new DateTime(2000, 1, 1, 12, 0, 0), Interval = 2, ValUnit = 0 };
        Assert.Equal(new DateTime(2024, 1, 3, 10, 0, 0), s.GetNextTime(new DateTime(2024, 1, 3, 9, 0, 0)));
        Assert.Equal(new DateTime(2024, 1, 4, 8, 0, 0), s.GetNextTime(new DateTime(2024, 1, 3, 13, 0, 0)));
    }

    [Fact]
    public void WeeklyScheduleMovesToTheFlaggedDayOfTheNextCycle()
    {
        var s = new ESSchedule { Cycle = CESEnum_TimeUnit.tuWeek, Wks = "1000000", TimesOneDay = 1,
            StartTime = new DateTime(2000, 1, 1, 8, 0, 0) };
        // 2024-01-03 is a Wednesday; the Monday of that week is past, so the next Monday follows.
        Assert.Equal(new DateTime(2024, 1, 8, 8, 0, 0), s.GetNextTime(new DateTime(2024, 1, 3, 9, 0, 0)));
    }

    [Fact]
    public void MonthlyScheduleReturnsToTheSetDayAfterAShortMonth()
    {
        var s = new ESSchedule { Cycle = CESEnum_TimeUnit.tuMonth, MonthDay = 31, TimesOneDay = 1,
            StartTime = new DateTime(2000, 1, 1, 8, 0, 0) };
        // The February run (29th) has passed, so the next run is on the 31st of March.
        Assert.Equal(new DateTime(2024, 3, 31, 8, 0, 0), s.GetNextTime(new DateTime(2024, 2, 29, 9, 0, 0)));
    }
}
