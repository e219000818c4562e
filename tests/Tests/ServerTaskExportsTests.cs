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
}
