/*
 * Writes and reads the system operation log in ES_SysLog on the ESSystem database. It also reads
 * task run history from the ES_TaskSche sub table, backed by the ES_v_TaskSche view. Init_
 * declares the layout that the other methods address by field name through MainTable or SubTable.
 * Each public method first clears earlier values and filters. The writing methods work inside a
 * transaction that EndTrans closes in finally. Failures are caught, recorded through SetErr, and
 * reported as false or null instead of being thrown.
 */
using System;
using CLDBCommon;
using System.IO;

/// <summary>
/// DateTime.MinValue in either date means no bound on that side.
/// </summary>
public class CESType_FilterSysLog
{
    public string Desc { get; set; }
    public DateTime StartDate = DateTime.MinValue;
    public DateTime EndDate = DateTime.MinValue;
}

public class ESSysLogRepo : BOSet
{
    public ESSysLogRepo() : base()
    {
        this.Init_();
    }
    /// <summary>
    /// otherDB and localDbKey are accepted but ignored; the connection always targets ESSystem.
    /// </summary>
    public new void Connect(CLDBCommon.CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem");
    }
    protected override void Init_()
    {
        // The field names declared here are the strings the read and write methods use, so
        // renaming one means changing those calls as well.
        SetMainTable("ES_SysLog", "", "", "", "", "ESSystem");
        AddFldInMain("LogId", ESDataTypes.FldTpChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("OpTime", ESDataTypes.FldTpDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("FuncName", ESDataTypes.FldTpChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("OpDesc", ESDataTypes.FldTpChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        // ES_TaskSche is a one-to-many sub table with save action none, read through the
        // ES_v_TaskSche view; only GetTaskHis queries it.
        AddSubTable("ES_TaskSche", "ES_v_TaskSche", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
        AddFldInSub("ES_TaskSche", "SchNo", ESDataTypes.FldTpInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.FldTpInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

        AddFldInSub("ES_TaskSche", "PTime", ESDataTypes.FldTpDateTime, GetDisplayName(Enum_DispName.ES_v_TaskSche_pTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "ETime", ESDataTypes.FldTpDateTime, GetDisplayName(Enum_DispName.ES_v_TaskSche_eTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "State", ESDataTypes.FldTpInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "Msg", ESDataTypes.FldTpChar, GetDisplayName(Enum_DispName.ES_v_TaskSche_msg), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_TaskSche", "Db", ESDataTypes.FldTpChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);       
    }

    /// <summary>
    /// OpTime is always stamped with the current time when the row is set, not taken from the log
    /// item; index selects the row and defaults to 0.
    /// </summary>
    private void _SetBO(ESLogItem log, int index = 0)
    {
        MainTable.SetFldValue("LogId", log.LogId, log.LogId, index, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValueCurrentTime("OpTime", index);
        MainTable.SetFldValue("FuncName", log.FuncName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("OpDesc", log.OpDesc, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// The new LogId comes from the system id generator inside the same transaction, before the row
    /// is written. Any failure goes to SetErr and returns false, and EndTrans runs on every path.
    /// </summary>
    public bool Add(ESLogItem log)
    {
        bool bTran = false;
        try
        {
            
            this.ClearValuesAndFilter();
            BeginTrans(ref bTran);

            string sLogId = base.DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdLogId, 1, "");
            log.LogId = sLogId;
            this._SetBO(log);

            if (!MainTable.Add2DB(-1, "", true))
            {
                ThrowError(MainTable.ErrInfo);
            }

            return this.CommitTrans(ref bTran);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysLogRepo.Add :" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bTran);
        }
    }

    public IESRecordset GetAll(CESType_FilterSysLog filter,ref int rowCount, int pageSize = 0, int pageNo = 0, string orderBy="OpTime desc")
    {
        try
        {
            ClearValuesAndFilter();
            // A start after the end drops the end bound, so only the start-only filter below
            // applies.
            if (filter.StartDate > filter.EndDate)
                filter.EndDate = DateTime.MinValue;
            if (filter.StartDate != DateTime.MinValue && filter.EndDate != DateTime.MinValue)
            {
                if (filter.StartDate <= filter.EndDate)
                {
                    // Both bounds widen to whole days: the start moves to midnight of its day, and
                    // the end to one second before the following midnight. Example: a start on day
                    // D1 at 10:30 and an end on day D2 at 08:00 select all of D1 through D2.
                    this.MainTable.SetFilter("OpTime", filter.StartDate.Date, "between", filter.EndDate.Date.AddDays(1).AddSeconds(-1));
                }
            }
            else if (filter.StartDate != DateTime.MinValue)
            {
                // With only a start, its exact time of day is kept, not rounded down to midnight.
                MainTable.SetFilter("OpTime", filter.StartDate, ">=");
            }else if (filter.EndDate != DateTime.MinValue)
            {
                // With only an end, rows before EndDate plus one day match, which for a date
                // without a time means through the end of that day.
                MainTable.SetFilter("OpTime", filter.EndDate.AddDays(1), "<");
            }

            if (!string.IsNullOrEmpty(filter.Desc))
            {
                this.MainTable.SetFilter("OpDesc", filter.Desc, "like");
            }

            int i = 0;
            // Only OpTime, FuncName and OpDesc are returned, sorted by orderBy, which defaults to
            // newest first.
            IESRecordset rs = this.MainTable.GetRsOnePage(pageSize, ref pageNo, ref i, ref rowCount, "OpTime,FuncName,OpDesc", orderBy);
            if (rs == null)
                ThrowError(MainTable.ErrInfo);
            return rs;
        }
        catch(Exception e)
        {
            SetErr("Error in ESSysLogRepo.GetAll:" + e.Message, CESEnum_ErrType.Customed, "");
            return null;
        }

    }

    /// <summary>
    /// When saveBackUp is set, the backup file is written first, and a failed backup throws before
    /// anything is deleted. After the delete, one new entry recording the clear is added in the
    /// same transaction, so a successful call leaves that entry in the table.
    /// </summary>
    public bool ClearSysLog(bool saveBackUp = false, string bkFilePath = "")
    {
        bool bTran = false;
        try
        {
            this.ClearValuesAndFilter();
            BeginTrans(ref bTran);
            if (saveBackUp)
            {
                if (!this.SaveSysLog(bkFilePath))
                    throw new Exception("Backup of the system log could not be saved.");
            }
            if (!this.MainTable.Delete(true, 0))
                ThrowError(MainTable.ErrInfo);

            //add a log clear log
            ESLogItem log1 = new ESLogItem(ResourceExternal.Name(26703), ResourceExternal.Name(26703), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            log1.LogId = base.DBHelper.GetSysId_s(st, CESEnum_SysId.SysIdLogId, 1, "");
            _SetBO(log1);
            if (!MainTable.Add2DB(-1, "", true))
            {
                ThrowError(MainTable.ErrInfo);
            }

            return this.CommitTrans(ref bTran);
        }
        catch (Exception ex)
        {
            SetErr("Error In ESSysLogRepo.ClearSysLog:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bTran);
        }
    }

    /// <summary>
    /// Writes every ES_SysLog row as one line of OpTime, FuncName and OpDesc separated by tabs, and
    /// OpTime uses DateTime's default text form. The file at bkFilePath is created or overwritten,
    /// with no sharing allowed. The method then adds a log entry recording the backup and commits.
    /// </summary>
    public bool SaveSysLog(string bkFilePath)
    {
        FileStream bkFile = null;
        StreamWriter streamWriter = null;
        bool bTran = false;
        try
        {
            this.ClearValuesAndFilter();
            BeginTrans(ref bTran);
            if (!this.MainTable.GetList(false, "OpTime,FuncName,OpDesc"))
                ThrowError(MainTable.ErrInfo);
            bkFile = File.Open(bkFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            streamWriter = new StreamWriter(bkFile);
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                streamWriter.WriteLine(this.MainTable.GetFldValue<DateTime>("OpTime", i) + "\t"
                    + this.MainTable.GetFldValue<string>("FuncName", i) + "\t" + this.MainTable.GetFldValue<string>("OpDesc", i));
            }
            streamWriter.Close();
            bkFile.Close();

            //add a log 
            this.ClearValuesAndFilter();
            ESLogItem log1 = new ESLogItem(ResourceExternal.Name(26701), ResourceExternal.Name(26701), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            log1.LogId = base.DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdLogId, 1, "");
            _SetBO(log1);

            if (!MainTable.Add2DB(-1, "",true))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return this.CommitTrans(ref bTran);
        }
        catch (Exception ex)
        {
            // On failure the writer and file are closed here, because the success path closes them
            // only after all rows are written.
            if (streamWriter != null)
            {
                streamWriter.Close();
            }
            if (bkFile != null)
            {
                bkFile.Close();
            }
            SetErr("Error in ESSysLogRepo.SaveSysLog:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bTran);
        }
    }

    /// <summary>
    /// Returns one task's run history, limited to the database of the current connection and
    /// ordered newest PTime first; asAlias is passed through to GetRs.
    /// </summary>
    public IESRecordset GetTaskHis(int taskId,bool asAlias=true)
    {
        try
        {
           this.ClearValuesAndFilter();
            BOTable sTb = this.SubTable("ES_TaskSche");
            sTb.SetFilter("TaskId", taskId);
            sTb.SetFilter("Db", st.db);
            IESRecordset rs = sTb.GetRs(false, "PTime,ETime,State,Msg", " PTime desc ", 0,asAlias);
            if (rs == null)
                ThrowError(sTb.ErrInfo);
            return rs;
        }catch(Exception e)
        {
            SetErr("Error in ESSysLogRepo.GetTaskHis:" + e.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
}
