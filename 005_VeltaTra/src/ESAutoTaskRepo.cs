/*
 * Maps automatic tasks to two tables: ES_AutoTask holds one row per task, including the task's
 * schedule fields, and ES_TaskSche holds individual planned runs, each tagged with a database
 * name. Reads copy MainTable values into ESAutoTask and its ESSchedule through _GetBO0 and
 * _GetBO_Sche. Save goes through _SetBO0, then Add or Update, then SaveSche_, which replaces the
 * task's pending (State 0) runs with one new run at the schedule's next time. The write methods
 * run between BeginTrans and CommitTrans and call EndTrans in finally. The log queries build SQL
 * text that unions task runs across the databases listed in ES_Application, sync runs and system
 * log entries, then page the result.
 */
using CLDBCommon;

using ESEnum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// 自动任务
/// </summary>
public class ESAutoTaskRepo : BOSet
{
    /// <summary>
    /// Init_ runs in the constructor, so the table and field definitions exist before any read or
    /// write uses them.
    /// </summary>
    public ESAutoTaskRepo()
    {
        Init_();
    }

    #region 初始化
    /// <summary>
    /// Declares the ES_AutoTask main table keyed by TaskId and the ES_TaskSche sub table. The field
    /// name strings given here must match the ones used by every GetFldValue, SetFldValue and
    /// SetFilter call below.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_AutoTask", "", "", "", "TaskId", "");

        // The trailing true appears only on TaskId here and on SchNo in the sub table, which are
        // the two key columns.
        AddFldInMain("TaskId", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("TaskName", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("TaskDesc", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("TaskType", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CTime", ESDataTypes.DateTimeX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SchType", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("Cycle", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CycleNum", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Wk", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7);
        AddFldInMain("Md", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Tod", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("StartTime", ESDataTypes.DateTimeX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("EndTime", ESDataTypes.DateTimeX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("IntervalUnit", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("HInterval", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SchDesc", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("Months", ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        // Enable and Times are added without a display name, unlike the other main fields.
        AddFldInMain("Enable", ESDataTypes.IntX);
        AddFldInMain("BaseTime", ESDataTypes.DateTimeX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CustomUnit", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CustomInterval", ESDataTypes.IntX, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Times", ESDataTypes.IntX);

        // The alternate key covers TaskName together with TaskType, so the same name may repeat
        // under different task types.
        MainTable.AddAk("TaskName,TaskType");

        // The sub table is one-to-many and placed under ESSystem. Its rows are written explicitly
        // by SaveSche_ and NewSche, not through Save's Add or Update.
        AddSubTable("ES_TaskSche", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");

        AddFldInSub("ES_TaskSche", "SchNo", ESDataTypes.IntX, "", "", 0, true);
        AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.IntX, "", "");
        AddFldInSub("ES_TaskSche", "PTime", ESDataTypes.DateTimeX, "", "");
        AddFldInSub("ES_TaskSche", "ETime", ESDataTypes.DateTimeX, "", "");

        AddFldInSub("ES_TaskSche", "State", ESDataTypes.IntX, "", "");
        AddFldInSub("ES_TaskSche", "Msg", ESDataTypes.Text, "", "", 1000);
        // Db records which database a run belongs to, so one ES_TaskSche table can hold runs for
        // several databases. Most filters below include it.
        AddFldInSub("ES_TaskSche", "Db", ESDataTypes.Text, "", "", 256);

        // The link from ES_TaskSche.TaskId to ES_AutoTask.TaskId has no delete action, so Delete
        // removes the pending runs explicitly before removing the task row.
        AddFk("ES_TaskSche", "TaskId", "TaskId", Enum_DelAction.none, Enum_DelAction.none);
    }
    #endregion

    #region 读写BO
    /// <summary>
    /// GetBO_ and SetBO_ are left empty; the typed _GetBO0 and _SetBO0 below do the mapping
    /// instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Copies row index of MainTable into x and marks x as loaded from the database. Id_0 and
    /// Name_0 keep the loaded key and name so that _SetBO0 can pass both old and new values when
    /// either one changes.
    /// </summary>
    protected void _GetBO0(ref ESAutoTask x, int index = 0)
    {
        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<int>("TaskId", index);
        x.Id_0 = x.Id;
        x.Name = MainTable.GetFldValue<string>("TaskName", index);
        x.Name_0 = x.Name;
        x.Description = MainTable.GetFldValue<string>("TaskDesc", index);
        x.TaskType = (CESEnum_AutoTaskType)MainTable.GetFldValue<int>("TaskType", index);
        x.CreTime = MainTable.GetFldValue<System.DateTime>("CTime", index);
        // SchType and Enable are stored as integers, and any nonzero value reads as true.
        x.HasSche = MainTable.GetFldValue<int>("SchType", index) != 0;
        x.Enable = MainTable.GetFldValue<int>("Enable", index) != 0;
        var sche = x.Schedule;
        // The schedule columns are read from the same row index as the task columns.
        _GetBO_Sche(ref sche, index);
    }

    /// <summary>
    /// Reads the schedule columns of row index into x. Cycle is cast to CESEnum_TimeUnit, and the
    /// other values are kept as stored. Both _GetBO0 and GetSche use it.
    /// </summary>
    private void _GetBO_Sche(ref ESSchedule x, int index = 0)
    {
        x.Cycle = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("Cycle", index);
        x.CycleNum = MainTable.GetFldValue<int>("CycleNum", index);
        x.Wks = MainTable.GetFldValue<string>("Wk", index);
        x.MonthDay = MainTable.GetFldValue<int>("Md", index);
        x.TimesOneDay = MainTable.GetFldValue<int>("Tod", index);
        x.StartTime = MainTable.GetFldValue<System.DateTime>("StartTime", index);
        x.EndTime = MainTable.GetFldValue<System.DateTime>("EndTime", index);
        x.ValUnit = MainTable.GetFldValue<int>("IntervalUnit", index);
        x.Interval = MainTable.GetFldValue<int>("HInterval", index);
        x.Months = MainTable.GetFldValue<string>("Months", index);
        x.BaseTime = MainTable.GetFldValue<System.DateTime>("BaseTime", index);
        x.CustomUnit = MainTable.GetFldValue<int>("CustomUnit", index);
        x.CustomInterval = MainTable.GetFldValue<int>("CustomInterval", index);
        x.Times = MainTable.GetFldValue<int>("Times", index);
    }

    /// <summary>
    /// Fills row 0 of MainTable from x after ClearValues wipes earlier values. It must run before
    /// Add or Update, as Save does.
    /// </summary>
    protected void _SetBO0(ref ESAutoTask x)
    {
        // Both conditions are needed: a new task whose caller has already set an Id keeps that Id
        // instead of drawing one from the SysIdAutoTaskId counter.
        if (!x.ExistsInDB && x.Id == 0)
        {
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdAutoTaskId);
        }
        ClearValues();
        int i = 0;
        // TaskId and TaskName pass the current and the loaded value. For example, renaming a
        // loaded task from "A" to "B" sets "B" with "A" as the old value.
        MainTable.SetFldValue("TaskId", x.Id, x.Id_0, i, null, Enum_FldValueState.normal);
        MainTable.SetFldValue("TaskName", x.Name, x.Name_0, i, null, Enum_FldValueState.normal);
        MainTable.SetFldValue("TaskDesc", x.Description, i);
        MainTable.SetFldValue("TaskType", (int)x.TaskType, i);
        MainTable.SetFldValue("Enable", x.Enable ? 1 : 0, i);
        // CTime is set only for a task that is not yet in the database.
        if (!x.ExistsInDB)
        {
            MainTable.SetFldValueCurrentTime("CTime", i);
        }
        MainTable.SetFldValue("SchType", x.HasSche ? 1 : 0, i);

        MainTable.SetFldValue("Cycle", (int)x.Schedule.Cycle, i);
        MainTable.SetFldValue("CycleNum", x.Schedule.CycleNum, i);
        MainTable.SetFldValue("Wk", x.Schedule.Wks, i);
        MainTable.SetFldValue("Md", x.Schedule.MonthDay, i);
        MainTable.SetFldValue("Tod", x.Schedule.TimesOneDay, i);
        MainTable.SetFldValue("StartTime", x.Schedule.StartTime, i);
        MainTable.SetFldValue("EndTime", x.Schedule.EndTime, i);
        MainTable.SetFldValue("IntervalUnit", x.Schedule.ValUnit, i);
        MainTable.SetFldValue("HInterval", x.Schedule.Interval, i);
        // SchDesc stores the text that ESSchedule.Description() returns at save time; _GetBO_Sche
        // never reads it back.
        MainTable.SetFldValue("SchDesc", x.Schedule.Description(), i);
        MainTable.SetFldValue("Months", x.Schedule.Months, i);
        MainTable.SetFldValue("BaseTime", x.Schedule.BaseTime, i);
        MainTable.SetFldValue("CustomInterval", x.Schedule.CustomInterval, i);
        MainTable.SetFldValue("CustomUnit", x.Schedule.CustomUnit, i);
        MainTable.SetFldValue("Times", x.Schedule.Times, i);
    }
    #endregion

    /// <summary>
    /// Loads only the schedule part of the task with this TaskId. It returns null when no row
    /// matches or when an exception occurs, and in the second case the message is recorded through
    /// SetErr.
    /// </summary>
    public ESSchedule GetSche(int taskId)
    {
        try
        {
            ESSchedule sche = new ESSchedule();

            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            if (!GetOne()) return null;

            // ExistsInDB is true here when the inherited GetOne found at least one record.
            sche.ExistsInDB = MainTable.RecordNum != 0;
            _GetBO_Sche(ref sche);
            return sche;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTask.GetSche: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Loads the full task, including its schedule, by id. It returns null when no row matches or
    /// on error.
    /// </summary>
    public ESAutoTask GetOne(int taskId)
    {
        try
        {
            ESAutoTask x = new ESAutoTask();

            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            if (!GetOne()) return null;

            _GetBO0(ref x);
            return x;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTask.GetSche: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 保存任务
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Save(ref ESAutoTask x, bool checkUnique = true)
    {
        // tsact records whether a transaction was begun. EndTrans in finally runs on every exit
        // path, including the early return false when Add or Update fails, which happens before
        // CommitTrans.
        bool tsact = false;
        try
        {
            // isNew chooses between Add and Update. A new task already has its Id from _SetBO0
            // when Add runs.
            var isNew = !x.ExistsInDB;

            _SetBO0(ref x);

            bool findOut = false;

            // 开始事务
            BeginTrans(ref tsact);

            if (isNew) // 自动新增
            {
                findOut = Add(true, "", checkUnique);
            }
            else
            {
                findOut = Update();
            }

            if (!findOut)
                return false;

            // 增加计划表
            SaveSche_(x);

            // SaveSche_ runs inside the same transaction and throws on failure, so a failed run
            // replacement reaches the catch before any commit.
            findOut = CommitTrans(ref tsact);

            // AfterSave_ is called only after a successful commit.
            if (findOut)
                x.AfterSave_();

            return findOut;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTask.Save: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(tsact);
        }
    }

    /// <summary>
    /// Deletes the task's pending runs (State 0) for the connection's database. If the task has an
    /// Id, it then inserts one run whose PTime is the schedule's next time after now. It throws
    /// instead of returning false, so callers need a try block and an open transaction.
    /// </summary>
    internal void SaveSche_(ESAutoTask x)
    {
        // db comes from the connection state and serves both as the delete filter and as the Db
        // value of the new row.
        string db = m_oConnState.db;

        var tSupplement = SubTable("ES_TaskSche");
        tSupplement.SetFilter("TaskId", x.Id);
        tSupplement.SetFilter("Db", db);
        tSupplement.SetFilter("State", 0);
        if (!tSupplement.Delete())
        {
            ThrowError(tSupplement.ErrInfo);
        }

        // With Id 0 the pending-run delete still happens, but no new run is added.
        if (x.Id == 0)
            return;

        var time = x.Schedule.GetNextTime(DateTime.Now);

        var st = m_oConnState;
        // The schedule number is drawn against the sub table's database, so st.db is set to match
        // before GetSysId. st is a copy of the connection state (a struct), so the change does
        // not affect later calls.
        if (st.db != tSupplement.Db)
            st.db = tSupplement.Db;

        int SchNo = DBHelper.GetSysId(st, CESEnum_SysId.SysIdSchNo);
        //往任务计划表添加一个
        tSupplement.ClearValues();
        // Only the four columns named in Add2DB are written; State, ETime and Msg are not part of
        // the insert.
        tSupplement.SetFldValue("SchNo", SchNo, 0);
        tSupplement.SetFldValue("Db", db, 0);
        tSupplement.SetFldValue("TaskId", x.Id, 0);
        tSupplement.SetFldValue("PTime", time, 0);

        if (!tSupplement.Add2DB(-1, "SchNo,Db,TaskId,PTime"))
        {
            ThrowError(tSupplement.ErrInfo);
        }
    }

    /// <summary>
    /// Deletes only the runs with State 0 for this task in st.db, so runs with any other state stay
    /// in the table. It throws on failure.
    /// </summary>
    internal void DeleteUnFinishedSche_(int taskId)
    {
        var tSupplement = SubTable("ES_TaskSche");
        // Clearing first keeps filters left on the shared sub table by an earlier call from being
        // combined with these.
        tSupplement.ClearFilter();
        tSupplement.SetFilter("TaskId", taskId);
        tSupplement.SetFilter("Db", st.db);
        tSupplement.SetFilter("State", 0);
        if (!tSupplement.Delete())
        {
            ThrowError(tSupplement.ErrInfo);
        }
    }

    //删除任务
    public bool Delete(int taskId)
    {
        // Removes the task's pending runs and then its main row inside one transaction. Runs with
        // a nonzero State are not deleted.
        bool tsact = false;
        try
        {
            ClearFilter();
            // 开始事务
            BeginTrans(ref tsact);
            DeleteUnFinishedSche_(taskId);
            MainTable.SetFilter("TaskId", taskId);

            // This calls the inherited Delete(bool) overload on the filtered main row, not this
            // Delete(int) method.
            if (!Delete(true))
                ThrowError(MainTable.ErrInfo);

            return CommitTrans(ref tsact);
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTask.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(tsact);
        }
    }

    /// <summary>
    /// Disabling deletes the task's pending runs; enabling reloads the task and schedules a fresh
    /// run through SaveSche_. In both cases only the Enable column is then updated, all inside one
    /// transaction.
    /// </summary>
    public bool SetEnable(int taskId, bool enable)
    {
        bool tsact = false;
        try
        {
            ClearValuesAndFilter();
            // 开始事务
            BeginTrans(ref tsact);

            if (!enable)
            {
                DeleteUnFinishedSche_(taskId);
            }
            else
            {
                // GetOne replaces MainTable's values and filter, which is why they are cleared
                // again before the Enable update.
                var task = GetOne(taskId);
                SaveSche_(task);
            }

            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            MainTable.SetFldValue("Enable", enable ? 1 : 0);
            // UpdateByFilter writes only the Enable column of rows matching the TaskId filter.
            if (!MainTable.UpdateByFilter("Enable"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref tsact);
        }

        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTask.SetEnable: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(tsact);
        }
    }


    //获取所有
    public ESAutoTasks GetAll()
    {
        // Loads every ES_AutoTask row together with its schedule. A table with no rows gives an
        // empty list, and an error gives null.
        try
        {
            ClearValuesAndFilter();

            //获取基本信息列表
            if (!MainTable.GetList())
                ThrowError(MainTable.ErrInfo);

            ESAutoTasks x = new ESAutoTasks();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                var xBo = new ESAutoTask();
                _GetBO0(ref xBo, i);
                x.Add(xBo);
            }

            return x;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTaskRepo.GetList:" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 获取任务最后一次计划时间
    /// </summary>
    public DateTime GetLastPTime(int tId)
    {
        // Returns the latest PTime among this task's runs with State 1 in st.db, read from the
        // ESSystem copy of ES_TaskSche. It returns DateTime.Now when the result has no rows and
        // DateTime.MinValue on error; RefreshSche uses the result.
        try
        {
            cESParams cmdParams = new cESParams();
            cmdParams.SetInt(0, "TaskId", tId, false, "=");
            cmdParams.SetInt(1, "State", 1, false, "=");
            cmdParams.SetText(2, "Db", st.db, false, false, "=");
            var rs = dba.SelectTable("ES_TaskSche", "Max(PTime)", cmdParams, "", "ESSystem");
            if (dba.errNumber != 0)
                ThrowError(dba.errNumber, new string[] { dba.errDescription });
            if (rs.rowCount == 0)
                return DateTime.Now;
            return rs.get_fieldsDate(0);
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            return System.DateTime.MinValue;
        }
    }

    /// <summary>
    /// Inserts one run for tId at pTime. tId 0 is treated as nothing to schedule and returns true.
    /// Unlike SaveSche_, the Db column gets dba.db, and the counter is drawn with "ESSystem" passed
    /// to GetSysId.
    /// </summary>
    public bool NewSche(int tId, System.DateTime pTime)
    {
        if (tId == 0) return true;

        try
        {
            ClearValuesAndFilter();

            int schNo = DBHelper.GetSysId(st, CESEnum_SysId.SysIdSchNo, 1, "ESSystem");

            var sub = SubTable("ES_TaskSche");
            // SchNo is passed as both the new and the old value for the key.
            sub.SetFldValue("SchNo", schNo, schNo, 0, null, Enum_FldValueState.normal);
            sub.SetFldValue("TaskId", tId);
            sub.SetFldValue("Db", dba.db);
            sub.SetFldValue("pTime", pTime);
            if (!sub.Add2DB())
                ThrowError(sub.ErrInfo);

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
    /// <summary>
    /// 获取查询语句
    /// </summary>
    private string getAllTaskSql(int state)
    {
        string sql1 = $@"select s.TaskId,SchNo,'{ESResName.AppSync}' as AppName,t.TaskName,T.TaskType,PTime,ETime,State,Msg
            from ES_AutoTask t join ES_TaskSche s on t.TaskId=s.TaskId and s.db ='ESSystem'";

        string sql2 = @"select s.TaskId,SchNo,a.AppName,t.TaskName,T.TaskType,PTime,ETime,s.State,Msg
            from {0}.dbo.ES_AutoTask t join ES_TaskSche s on t.TaskId=s.TaskId and s.db ='{0}' join ES_Application a on a.Db = '{0}' ";
        
        // A nonzero cnnType uses the db.table form instead of db.dbo.table.
        if (st.cnnType != 0)
        {
            sql2 = @"select s.TaskId,SchNo,a.AppName,t.TaskName,T.TaskType,PTime,ETime,s.State,Msg
            from {0}.ES_AutoTask t join ES_TaskSche s on t.TaskId=s.TaskId and s.db ='{0}' join ES_Application a on a.Db = '{0}' ";
        }
        string Filter = "";
        // A state of -1 means no filter. State 1 also includes State 2 rows that have an ETime,
        // giving " where s.State =1 or (s.State=2 and ETime is not null) ".
        if (state != -1)
        {
            Filter = " where s.State =" + state;
            if(state == 1)
            {
                Filter += " or (s.State=2 and ETime is not null) ";
            }
        }
        string appDb = $@"select Db from ES_Application";
        StringBuilder sBuilder = new StringBuilder();
        sBuilder.AppendLine(sql1);
        sBuilder.AppendLine(Filter);
        // Each row of ES_Application adds one branch. With no rows, only the ESSystem branch
        // remains.
        IESRecordset rs = m_oDba.ExecQuery(appDb);
        while (!rs.eof)
        {
            sBuilder.AppendLine($@" union all ");
            sBuilder.AppendLine(string.Format(sql2, rs.get_fieldsText("Db")));
            sBuilder.AppendLine(Filter);
            rs.MoveNext();
        }
        rs.Dispose();
        return sBuilder.ToString();
    }
    /// <summary>
    /// Unions task runs, sync runs from ES_SyncSche reported as TaskType 7 and, unless State 0 is
    /// requested, system log entries reported as TaskType 8 with State 2. The union is wrapped as
    /// subquery q so the type and date filters apply to its common columns, then sorted by PTime
    /// descending and paged. Database errors are thrown to the caller.
    /// </summary>
    public List<ESTaskSche> GetTaskScheLog(int pageNo, int pageSize, ref int rowCount, CESType_FilterTaskSche filter)
    {
        List<ESTaskSche> scheLog = new List<ESTaskSche>();
        string sql = getAllTaskSql(filter.State);
        sql += " union all ";
        // The task-name concatenation uses + when cnnType is 0 and CONCAT otherwise.
        if (st.cnnType == 0)
        {

            sql += $@" select s.SyncId as TaskId,sche.SchNo,'数据同步' as AppName,'数据同步-'+a.AppName as TaskName,7 as TaskType,sche.PTime,sche.ETime,sche.State,sche.Msg";
        }
        else
        {
            sql += $@" select s.SyncId as TaskId,sche.SchNo,'数据同步' as AppName,CONCAT('数据同步-',a.AppName) as TaskName,7 as TaskType,sche.PTime,sche.ETime,sche.State,sche.Msg";
        }
        sql += " from ES_SyncSetting s inner join ES_SyncSche sche on s.SyncId = sche.SyncId left join ES_Application a on s.DB = a.Db";
        if (filter.State != -1)
            sql += " where sche.State =" + filter.State;
        if (filter.State == 1)
        {
            sql += " or (sche.State=2 and sche.ETime is not null) ";
        }

        //系统日志
        if (filter.State != 0)
        {
            sql += " union all ";
            sql += "select 0 as TaskId,0 as SchNo,'' as AppName,'" + ResourceExternal.Name(53151) + "' as TaskName,8 as TaskType,OpTime as PTime,OpTime as ETime,2 as State,OpDesc as Msg";
            sql += " from ES_SysLog";
            sql += " where FuncName ='" + ResourceExternal.Name(53151) + "'";
        }
        string where = $"1=1";
        if (filter.TaskType != CESEnum_AutoTaskType.none)
        {
            where = $"{where} and TaskType = {(int)filter.TaskType}";
        }
        // When the start is later than the end, the end is cleared, so only the start bound
        // applies.
        if (filter.StartDate > filter.EndDate)
        {
            filter.EndDate = DateTime.MinValue;
        }
        if (filter.StartDate != DateTime.MinValue && filter.EndDate != DateTime.MinValue)
        {
            // The end day is inclusive. EndDate.Date plus one day minus one second gives 23:59:59
            // of that day, so an end of 10:30 still covers runs up to midnight.
            if (filter.StartDate <= filter.EndDate)
                where = $"{where} and PTime between '{filter.StartDate.ToString("yyyy/MM/dd HH:mm:ss")}' and '{filter.EndDate.Date.AddDays(1).AddSeconds(-1).ToString("yyyy/MM/dd HH:mm:ss")}'";
        }
        else if (filter.StartDate != DateTime.MinValue)
            where = $"{where} and PTime >= '{filter.StartDate.ToString("yyyy/MM/dd HH:mm:ss")}'";
        else if (filter.EndDate != DateTime.MinValue)
            where = $"{where} and PTime < '{filter.EndDate.AddDays(1).ToString("yyyy/MM/dd HH:mm:ss")}'";
        sql = $"select TaskId,SchNo,AppName,TaskName,TaskType,PTime,ETime,State,Msg from ({sql}) as q where {where} order by PTime desc";
        var rs = SqlHelper.getPageData(m_oDba, sql, pageSize, pageNo, ref rowCount, m_oConnState.dbMajorVersion);
        if (m_oDba.errNumber != 0)
            throw new Exception(m_oDba.errDescription);
        using (rs)
        {
            while (!rs.eof)
            {
                var logInfo = new ESTaskSche()
                {
                    TaskId = rs.get_fieldsInt("TaskId"),
                    SchNo = rs.get_fieldsInt("SchNo"),
                    AppName = rs.get_fieldsText("AppName"),
                    TaskName = rs.get_fieldsText("TaskName"),
                    TaskType = (CESEnum_AutoTaskType)rs.get_fieldsInt("TaskType"),
                    PTime = rs.get_fieldsDate("PTime"),
                    ETime = rs.get_fieldsDate("ETime"),
                    State = rs.get_fieldsInt("State"),
                    Msg = rs.get_fieldsText("Msg")
                };
                scheLog.Add(logInfo);
                rs.MoveNext();
            }
        }
        return scheLog;
    }

    /// <summary>
    /// Writes the runs returned by GetTaskScheLog with a default filter as tab-separated lines,
    /// replacing the file through FileMode.Create. It then records a system log entry in a
    /// transaction. It returns false on any error.
    /// </summary>
    public bool SaveLog(string bkFilePath)
    {
        FileStream fileStream = null;
        StreamWriter streamWriter = null;
        bool blWork = false;
        try
        {
            int rowCount = 0;
            List<ESTaskSche> scheLog = new List<ESTaskSche>();
            CESType_FilterTaskSche filter = new CESType_FilterTaskSche();
            // Page number and page size 0 are passed through to getPageData.
            scheLog = GetTaskScheLog(0, 0, ref rowCount, filter);
            fileStream = File.Open(bkFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            streamWriter = new StreamWriter(fileStream);
            string TaskType = "";
            string Msg = "";
            ESTaskSche schLog;
            for (int i = 0; i < scheLog.Count; i++)
            {
                schLog = scheLog[i];
                // Each task type is mapped to a label looked up by resource number. WfDeadline
                // uses the task's own name, and any type not listed becomes "unknown".
                switch (schLog.TaskType)
                {
                    case CESEnum_AutoTaskType.AutoFill:
                        TaskType = ResourceExternal.Name(53155);
                        break;
                    case CESEnum_AutoTaskType.BackupDB:
                        TaskType = ResourceExternal.Name(53156);
                        break;
                    case CESEnum_AutoTaskType.DelData:
                        TaskType = ResourceExternal.Name(53157);
                        break;
                    case CESEnum_AutoTaskType.Qry:
                        TaskType = ResourceExternal.Name(53158);
                        break;
                    case CESEnum_AutoTaskType.Ldap:
                    case CESEnum_AutoTaskType.LdapNotUpdateDept:
                        TaskType = ResourceExternal.Name(53159);
                        break;
                    case CESEnum_AutoTaskType.AppSync:
                        TaskType = ResourceExternal.Name(53160);
                        break;
                    case CESEnum_AutoTaskType.WfDeadline:
                        TaskType = schLog.TaskName;
                        break;
                    case CESEnum_AutoTaskType.Resave:
                        TaskType = ResourceExternal.Name(53175);
                        break;
                    case CESEnum_AutoTaskType.InitData:
                        TaskType = ResourceExternal.Name(53176);
                        break;
                    case CESEnum_AutoTaskType.RepairData:
                        TaskType = ResourceExternal.Name(53181);
                        break;
                    case CESEnum_AutoTaskType.BackupLog:
                        TaskType = ResourceExternal.Name(53182);
                        break;
                    default:
                        TaskType = "unknown";
                        break;
                }
                // For State 1 and State 0, the stored message is replaced by a fixed resource
                // text; other states keep Msg as stored.
                Msg = schLog.Msg;
                if (schLog.State == 1)
                    Msg = ResourceExternal.Name(53161);
                if (schLog.State == 0)
                    Msg = ResourceExternal.Name(53162);
                // The column order is TaskId, SchNo, TaskName, AppName, type label, PTime, ETime,
                // State and Msg.
                streamWriter.WriteLine(schLog.TaskId.ToString() + "\t" + schLog.SchNo.ToString() + "\t" + schLog.TaskName + "\t" + schLog.AppName + "\t"
                    + TaskType + "\t" + schLog.PTime.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + schLog.ETime.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + schLog.State.ToString() + "\t" + Msg);
            }
            // The transaction starts only after every line has been written, so the log entry is
            // recorded only when writing the file succeeded.
            this.BeginTrans(ref blWork);
            DBHelper.LogSysAction(dba, st, ResourceExternal.Name(53163), ResourceExternal.Name(53163));
            return this.CommitTrans(ref blWork);
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAutoTaskRepo.SaveLog:" + ex.Message);
            return false;
        }
        finally
        {
            // The writer is closed before the stream, and the transaction is ended afterwards on
            // every path.
            if (streamWriter != null)
                streamWriter.Close();
            if (fileStream != null)
                fileStream.Close();
            this.EndTrans(blWork);
        }
    }

    /// <summary>
    /// 清除日志
    /// </summary>
    public bool ClearSLog()
    {
        // Deletes every non-pending row of ES_TaskSche and ES_SyncSche and the matching system log
        // entries, then logs the clearing, all in one transaction. A failing statement returns
        // false before CommitTrans, and finally ends the transaction.
        bool tsact = false;
        try
        {
            this.BeginTrans(ref tsact);
            var cmdParams = new cESParams();
            var sql = "delete from ES_TaskSche where state <> 0";
            if (!dba.ExecSql(ref sql, cmdParams, "", false, 1, 0))
            {
                SetErr(dba.errDescription);
                return false;
            }
            sql = "delete from ES_SyncSche where state <> 0";
            if (!dba.ExecSql(ref sql, cmdParams, "", false, 1, 0))
            {
                SetErr(dba.errDescription);
                return false;
            }

            sql = $"delete from ES_SysLog where FuncName ='{ResourceExternal.Name(53151)}'";
            if (!dba.ExecSql(ref sql, cmdParams, "", false, 1, 0))
            {
                SetErr(dba.errDescription);
                return false;
            }

            DBHelper.LogSysAction(dba, st, ResourceExternal.Name(53164), ResourceExternal.Name(53164));
            return this.CommitTrans(ref tsact);
        }
        catch (System.Exception ex)
        {
            SetErr("Error In ESAutoTaskRepo.ClearSLog:" + ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(tsact);
        }
    }

    /// <summary>
    /// Replaces the task's pending runs with one new run. Its time is the schedule's next time
    /// after the last State 1 run. If that time has already passed, the next time after now is used
    /// instead. For example, GetLastPTime returns MinValue on error, the next time after that lies
    /// in the past, and so the run falls back to the next time after now.
    /// </summary>
    public bool RefreshSche(ESAutoTask task)
    {
        bool tsact = false;
        try
        {
            BeginTrans(ref tsact);
            DeleteUnFinishedSche_(task.Id);
            DateTime lastPTime = GetLastPTime(task.Id);
            var pTime = task.Schedule.GetNextTime(lastPTime);
            if(pTime < DateTime.Now)
            {
                pTime = task.Schedule.GetNextTime(DateTime.Now);
            }
            // If NewSche fails, the transaction is not committed and the finally block ends it.
            if (!NewSche(task.Id, pTime))
                return false;
            return CommitTrans(ref tsact);
        }
        catch(Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(tsact);
        }
    }

    /// <summary>
    /// 获取自动任务计划信息
    /// </summary>
    /// <param name="pageNo">页数</param>
    /// <param name="pageSize">每页条数</param>
    /// <param name="rowCount">总条数</param>
    /// <param name="state">状态-1 全部</param>
    /// <param name="taskType">类型 0-全部</param>
    /// <param name="search">查询项</param>
    /// <returns></returns>
    public List<ESTaskSche> GetTaskScheLog(int pageNo, int pageSize, ref int rowCount, int state = -1, int taskType = 0, string search = "")
    {
        List<ESTaskSche> scheLog = new List<ESTaskSche>();
        string sql = "select s.TaskId,SchNo,a.AppName,t.TaskName,T.TaskType,PTime,ETime,State,Msg "
            + " from ESSystem..ES_TaskSche s inner join ES_AutoTask t on s.TaskId = t.TaskId left join ESSystem..ES_Application a on a.db = '" + st.db + "' "
            + " where (t.taskType <> 0) ";
        // A nonzero cnnType turns the "ESSystem.." prefix into "ESSystem.".
        if(st.cnnType != 0)
            sql = sql.Replace("ESSystem..", "ESSystem.");
        if (state != -1)
            sql += " and s.State =" + state;

        // A taskType of 0 or less applies no type filter.
        if(taskType > 0)
        {
            sql += " and t.TaskType =" + taskType;
        }

        if(!string.IsNullOrWhiteSpace(search))
        {
            // Single quotes in search are doubled so that a quote in the text does not end the SQL
            // literal.
            sql += $" and  t.TaskName like '%{search.Replace("'", "''")}%' ESCAPE '''' ";
        }

        sql += " order by SchNo desc";

        var rs = SqlHelper.getPageData(m_oDba, sql, pageSize, pageNo, ref rowCount, m_oConnState.dbMajorVersion);
        using (rs)
        {
            while (!rs.eof)
            {
                var logInfo = new ESTaskSche()
                {
                    TaskId = rs.get_fieldsInt("TaskId"),
                    SchNo = rs.get_fieldsInt("SchNo"),
                    AppName = rs.get_fieldsText("AppName"),
                    TaskName = rs.get_fieldsText("TaskName"),
                    TaskType = (CESEnum_AutoTaskType)rs.get_fieldsInt("TaskType"),
                    PTime = rs.get_fieldsDate("PTime"),
                    ETime = rs.get_fieldsDate("ETime"),
                    State = rs.get_fieldsInt("State"),
                    Msg = rs.get_fieldsText("Msg"),
                };
                scheLog.Add(logInfo);
                rs.MoveNext();
            }
        }
        return scheLog;
    }

    /// <summary>
    /// 任务计划删除
    /// </summary>
    /// <param name="schNo"></param>
    /// <returns></returns>
    public bool DeleteBySchNo(int schNo)
    {
        // Deletes the run with this SchNo in a transaction, whatever its task, state or Db.
        bool tsAct = false;
        try
        {
            ClearFilter();
            // 开始事务
            BeginTrans(ref tsAct);
            
            var tSupplement = SubTable("ES_TaskSche");
            tSupplement.SetFilter("SchNo", schNo);
            if (!tSupplement.Delete())
            {
                ThrowError(tSupplement.ErrInfo);
            }

            return CommitTrans(ref tsAct);
        }
        catch (System.Exception ex)
        {
            SetErr("Error in DeleteBySchNo.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(tsAct);
        }
    }
}
