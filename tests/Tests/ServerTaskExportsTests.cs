extern alias ESSvr;
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>017's exports (ESSvr): the server's timer tick and its task schedule.</summary>
public unsafe partial class ServerExportsTests
{
    [Fact]
    public void SS1EndsTheSessionsIdleLongerThanTheTimeOut()
    {
        Server();
        TestDb.Scalar(Main, "update essystem.ES_SysInfo set TimeOut = 30");
        TestDb.Scalar(Main, "insert into essystem.ES_SesLog(SesId,UserId,UserName,AppId,Db,LastActTime) values "
            + "('idle1',1,'Admin',1,'ESApp1',now() - interval '2 hours'), ('busy1',1,'Admin',1,'ESApp1',now())");
        int delNum;
        nint deled, log, err;

        delegate* unmanaged<int*, nint*, nint*, nint*, int> ss1 = &ESSvr::Exports.SS1;
        int errNo = ss1(&delNum, &deled, &log, &err);

        delegate* unmanaged<nint, void> free = &ESSvr::Exports.FreeString;
        Assert.Equal(1, delNum);
        Assert.Equal("idle1", Utf8(deled, free));
        Assert.StartsWith("1.clear dead sessions.", Utf8(log, free));
        Assert.Equal("", Utf8(err, free));
        Assert.Equal(0, errNo);
        Assert.Equal("busy1", TestDb.Scalar(Main, "select string_agg(SesId, ',') from essystem.ES_SesLog"));
    }

    [Fact]
    public void GetFstSchFindsTheEarliestPendingScheduleOverTheDatabases()
    {
        Server();
        DateTime soon = DateTime.Today.AddDays(1).AddHours(9), later = soon.AddHours(5);
        TestDb.Scalar(Main, "insert into essystem.ES_AutoTask(TaskId,TaskName,TaskType,Enable) values (1,'backup',1,1);"
            + "insert into esapp1.ES_AutoTask(TaskId,TaskName,TaskType,Enable) values (2,'notify',2,1)");
        TestDb.Scalar(Main, "insert into essystem.ES_TaskSche(SchNo,TaskId,PTime,Db,State) values "
            + $"(1,1,'{later:yyyy-MM-dd HH:mm:ss}','ESSystem',0), (2,2,'{soon:yyyy-MM-dd HH:mm:ss}','ESApp1',0), (3,1,'{soon.AddHours(-1):yyyy-MM-dd HH:mm:ss}','ESSystem',1)");
        int count;
        nint execTime, err;

        delegate* unmanaged<nint*, int*, nint*, int> getFstSch = &ESSvr::Exports.GetFstSch;
        int errNo = getFstSch(&execTime, &count, &err);

        delegate* unmanaged<nint, void> free = &ESSvr::Exports.FreeString;
        Assert.Equal("", Utf8(err, free));
        Assert.Equal(0, errNo);
        Assert.Equal(2, count);
        Assert.Equal(soon.ToString("yyyy-MM-dd HH:mm:ss"), Utf8(execTime, free));
    }

    [Fact]
    public void RefreshScheTimeOnStartSvrPlansEachEnabledTaskAfterNow()
    {
        Server();
        TestDb.Scalar(Main, "insert into esapp1.ES_AutoTask(TaskId,TaskName,TaskType,SchType,Cycle,CycleNum,Tod,StartTime,Enable) values "
            + "(7,'daily',2,1,4,1,1,'2000-01-01 08:00:00',1), (8,'off',2,1,4,1,1,'2000-01-01 08:00:00',0)");
        nint log, err;

        delegate* unmanaged<nint*, nint*, int> refresh = &ESSvr::Exports.RefreshScheTimeOnStartSvr;
        int errNo = refresh(&log, &err);

        delegate* unmanaged<nint, void> free = &ESSvr::Exports.FreeString;
        string planned = (string)TestDb.Scalar(Main, "select string_agg(TaskId || '@' || to_char(PTime, 'HH24:MI'), ',') from essystem.ES_TaskSche where TaskId in (7,8) and PTime > now() and Db = 'ESApp1'");
        TestDb.Scalar(Main, "delete from esapp1.ES_AutoTask where TaskId in (7,8); delete from essystem.ES_TaskSche where TaskId in (7,8)");
        Assert.Contains("Refresh the schedules list", Utf8(log, free));
        Utf8(err, free);
        Assert.Equal("7@08:00", planned);
    }

    [Fact]
    public void SS2RecordsAClockSetBackAsAnHourShift()
    {
        Server();
        // The host's clock is set back five hours: SS2 last saw a time five hours ahead of now.
        object esi = typeof(ESSvr::Exports).GetField("g_ESISS2", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        esi.GetType().GetField("m_dLstTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(esi, DateTime.Now.AddHours(5));

        delegate* unmanaged<int> ss2 = &ESSvr::Exports.SS2;
        Assert.Equal(0, ss2());

        Assert.Equal("1 1900-01-01 05:00", TestDb.Scalar(Main, "select MaxId || ' ' || to_char(MaxDate, 'YYYY-MM-DD HH24:MI') from essystem.ES_SysId where IdName = 3"));
    }
}
