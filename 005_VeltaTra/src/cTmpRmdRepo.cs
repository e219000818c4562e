/*
 * Maps records of the ES_TmpRmd table to cTmpRmd objects and back, and turns a stored reminder's
 * date or trigger rule into a query that finds matching rows. Reads and writes go through the base
 * table API using the private _GetBO/_SetBO pair, and Save and Delete wrap their work in the base
 * transaction. QrySchedule combines these steps: it loads the reminder for a task, builds its
 * query, runs it, and if any row comes back it queues mail, SMS and IM notices for the users
 * listed for the reminder's RtId. All three notice queues share one accessor on the ESSystem
 * database and are committed together.
 */
using System;
using System.Collections.Generic;
using CLDBCommon;
using VeltaTra;
using System.Linq;
using System.Xml;

public partial class cTmpRmdRepo : ESQryRepo
{
    internal XmlDocument m_oXml = new XmlDocument();
    /// <summary>
    /// Delete uses this repository to remove the linked auto task; Connect makes it join this
    /// repository's transaction.
    /// </summary>
    ESAutoTaskRepo m_oAutoTaskRepo = new ESAutoTaskRepo();

    public cTmpRmdRepo()
    {
        Init_();
    }
    /// <summary>
    /// The otherDB and localDbKey arguments are not passed on; the base is always connected with
    /// empty strings for both.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "", "");
        // This must run after base.Connect so the auto-task repository joins a connected
        // transaction, letting Delete roll back the task removal together with the reminder row.
        m_oAutoTaskRepo.JoinTrans(this);
    }
    /// <summary>
    /// Registers the main table, its view and every column that _GetBO and _SetBO read or write by
    /// name, so a column renamed here must be renamed in both of those methods too.
    /// </summary>
    protected override void Init_()
    {

        SetMainTable("ES_TmpRmd", "ES_v_TmpRmd", "", "", "");

        AddFldInMain("RmdId", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("RmdName", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, true, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("RtId", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("TaskId", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("TriggerType", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("RtfId", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("Cond", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("Expr", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");


        AddFldInMain("TriggerCond", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("TriggerExpr", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");


        AddFldInMain("RmdTimeType", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("RmdTimeNum", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");


        AddFldInMain("RmdTimeUnit", ESDataTypes.ESInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("RmdTimeVal", ESDataTypes.ESDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        AddFldInMain("Title", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("Body", ESDataTypes.ESChars, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        AddFldInMain("CreTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("CreUId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        AddFldInMain("CreUName", ESDataTypes.ESChars, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        AddFldInMain("UpdUId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("UpdUName", ESDataTypes.ESChars, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("Enable", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "");

    }
    /// <summary>
    /// Left empty; the typed _GetBO and _SetBO below copy values between rows and objects instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Builds a new cTmpRmd from the row at index of the current result set. It marks the object as
    /// loaded so that Save later takes the update path.
    /// </summary>
    private cTmpRmd _GetBO(int index = 0)
    {
        cTmpRmd aTmpRmd;
        aTmpRmd = new cTmpRmd();
        aTmpRmd.RmdId = MainTable.GetFldValue<int>("RmdId", index);
        // The _0 copies keep the loaded id and name, so CheckUnique can tell whether the name
        // changed and _SetBO can pass the old key values along with the new ones.
        aTmpRmd.RmdId_0 = aTmpRmd.RmdId;
        aTmpRmd.RmdName = MainTable.GetFldValue<string>("RmdName", index);
        aTmpRmd.RmdName_0 = aTmpRmd.RmdName;
        aTmpRmd.RtId = MainTable.GetFldValue<string>("RtId", index);
        aTmpRmd.ExistsInDB = true;
        aTmpRmd.TaskId = MainTable.GetFldValue<int>("TaskId", index);
        aTmpRmd.TriggerType = MainTable.GetFldValue<int>("TriggerType", index);
        aTmpRmd.RtfId = MainTable.GetFldValue<int>("RtfId", index);
        aTmpRmd.Cond= MainTable.GetFldValue<string>("Cond", index);
        aTmpRmd.Expr = MainTable.GetFldValue<string>("Expr", index);

        aTmpRmd.TriggerCond = MainTable.GetFldValue<string>("TriggerCond", index);
        aTmpRmd.TriggerExpr = MainTable.GetFldValue<string>("TriggerExpr", index);
        aTmpRmd.RmdTimeType = MainTable.GetFldValue<int>("RmdTimeType", index);
        aTmpRmd.RmdTimeNum = MainTable.GetFldValue<int>("RmdTimeNum", index);
        aTmpRmd.RmdTimeUnit = MainTable.GetFldValue<int>("RmdTimeUnit", index);
        aTmpRmd.RmdTimeVal = MainTable.GetFldValue<DateTime>("RmdTimeVal", index);
        aTmpRmd.Title= MainTable.GetFldValue<string>("Title", index);  
        aTmpRmd.Body = MainTable.GetFldValue<string>("Body", index);

        aTmpRmd.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        aTmpRmd.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        aTmpRmd.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        aTmpRmd.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        aTmpRmd.UpdUid  = MainTable.GetFldValue<int>("UpdUId", index);
        aTmpRmd.UpdUName= MainTable.GetFldValue<string>("UpdUName", index);
        // The integer column becomes a bool, so any non-zero value such as 1 or 2 reads as
        // enabled.
        aTmpRmd.Enable = MainTable.GetFldValue<int>("Enable", index) != 0;

        return aTmpRmd;
    }

    /// <summary>
    /// Writes an object's values into the row at index. The key and name are written with their
    /// loaded (_0) values, and every other column uses the same fixed set of extra arguments.
    /// </summary>
    private void _SetBO(cTmpRmd tmpRmd, int index = 0)
    {
        MainTable.SetFldValue("RmdId", tmpRmd.RmdId, tmpRmd.RmdId_0, index);
        MainTable.SetFldValue("RmdName", tmpRmd.RmdName, tmpRmd.RmdName_0, index);
        MainTable.SetFldValue("RtId", tmpRmd.RtId, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("TaskId", tmpRmd.TaskId, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("TriggerType", tmpRmd.TriggerType, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RtfId", tmpRmd.RtfId, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Cond", tmpRmd.Cond, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Expr", tmpRmd.Expr, index, false, null, Enum_FldValueState.normal, true, false, true);

        MainTable.SetFldValue("TriggerCond", tmpRmd.TriggerCond, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("TriggerExpr", tmpRmd.TriggerExpr, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RmdTimeType", tmpRmd.RmdTimeType, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RmdTimeNum", tmpRmd.RmdTimeNum, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RmdTimeUnit", tmpRmd.RmdTimeUnit, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RmdTimeVal", tmpRmd.RmdTimeVal, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Title", tmpRmd.Title, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Body", tmpRmd.Body, index, false, null, Enum_FldValueState.normal, true, false, true);

        MainTable.SetFldValue("CreTime", tmpRmd.CreTime, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUId", tmpRmd.CreUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUName", tmpRmd.CreUName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdTime", tmpRmd.UpdTime, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUId", tmpRmd.UpdUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUName", tmpRmd.UpdUName, index, false, null, Enum_FldValueState.normal, true, false, true);

    }

    /// <summary>
    /// Returns every reminder, or only those whose RtId equals rtId; an empty or null rtId applies
    /// no filter. On failure it returns null and records the error with the method name as a
    /// prefix.
    /// </summary>
    public List<cTmpRmd> GetAll(string rtId="")
    {
        try
        {
            ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(rtId))
            {
                MainTable.SetFilter("RtId", rtId, "=");
            }
            // GetList loads all matching rows into MainTable, and the loop below turns rows 0 to
            // RecordNum - 1 into objects.
            if (!GetList(true))
                ThrowError(ErrInfo);
            List<cTmpRmd> aTmpRmds = new List<cTmpRmd>();
            for (int i = 0; i < MainTable.RecordNum; i++)
                aTmpRmds.Add(_GetBO(i));
            return aTmpRmds;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.GetAll:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// Loads a single reminder by id and returns the object built from row 0. Any failure gives
    /// null with the error recorded.
    /// </summary>
    public cTmpRmd GetOne(int rmdId)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RmdId", rmdId, "=");
            if (!GetOne(false, "", "", true))
                ThrowError(ErrInfo);
            return _GetBO(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
    /// <summary>
    /// Inserts the reminder when it was never loaded from the database and updates it otherwise,
    /// inside a transaction. Returns the commit result, or false with the error recorded.
    /// </summary>
    public bool Save(ref cTmpRmd tmpRmd)
    {
        var useTrans = false;
        try
        {
            ClearValuesAndFilter();
            // BeginTrans sets useTrans, and the finally block passes it to EndTrans, so the
            // transaction is closed on success and on exceptions alike.
            this.BeginTrans(ref useTrans);
            if (!tmpRmd.ExistsInDB)
            {
                Add_(tmpRmd);
            }
            else
            {
                Update_(tmpRmd);
            }
            return CommitTrans(ref useTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(useTrans);
        }
    }
    /// <summary>
    /// A new reminder receives its id from the system id counter before its values are written, so
    /// the inserted row carries that id. The caller's object keeps the id afterwards.
    /// </summary>
    private void Add_(cTmpRmd tmpRmd)
    {
        // Requests one id from the SysIdTmpRmdId sequence.
        int id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTmpRmdId, 1);
        tmpRmd.RmdId = id;
        _SetBO(tmpRmd);
        if (!Add(true))
        {
            ThrowError(ErrInfo);
        }
        // AfterSave_ runs only after a successful insert; Update_ does not call it.
        tmpRmd.AfterSave_();
    }

    private void Update_(cTmpRmd tmpRmd)
    {
        this._SetBO(tmpRmd);
        if (!Update(true))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Returns true when the name is unchanged or no stored reminder has it, and false with
    /// "RmdName exist" recorded otherwise. For example, a reminder loaded as "A" and renamed to "B"
    /// is checked against "B", while one still named "A" is not checked at all.
    /// </summary>
    public bool CheckUnique(cTmpRmd tmpRmd)
    {
        try
        {
            if (tmpRmd.RmdName != tmpRmd.RmdName_0)
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("RmdName", tmpRmd.RmdName, "=");
                if (!MainTable.GetOne(""))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                // Any matching row counts as a clash, because the filter is on the name alone and
                // does not exclude the reminder's own id.
                if (MainTable.RecordNum != 0)
                    ThrowError("RmdName exist");
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }
    /// <summary>
    /// Deletes a reminder and, if it has one, its linked auto task, both in one transaction, so a
    /// failure in either step rolls back both.
    /// </summary>
    public bool Delete(int rmdId)
    {
        var useTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref useTrans);
            MainTable.SetFilter("RmdId", rmdId, "=");

            // GetOne clears the filter and sets the RmdId filter again, so the delete below acts
            // on that filter. If GetOne fails it returns null, reading TaskId then throws, and the
            // catch turns this into a false return.
            var r = GetOne(rmdId);
            // A TaskId of 0 means no linked task, so only the reminder row is deleted.
            if (r.TaskId != 0)
            {
                if(!m_oAutoTaskRepo.Delete(r.TaskId))
                    ThrowError(m_oAutoTaskRepo.ErrInfo);
            }

            if (!Delete(true, false, true))
                ThrowError(ErrInfo);

            if (!CommitTrans(ref useTrans))
                return false;
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(useTrans);
        }
    }
    /// <summary>
    /// Builds the text of a simple rule query over the tables named in dtNames, with filter as its
    /// condition. tables must hold at least one entry, because the RtId and the selected columns
    /// come from tables[0] only.
    /// </summary>
    public string GetSpec(string dtNames, ESRtTables tables, string filter)
    {
        cRuleQry qry = new cRuleQry();
        qry.RuleType = Enum_RuleType.eRuleQrySimple;
        qry.Dts = dtNames;
        qry.RtId = tables[0].RtId;
        qry.FilterCond = filter;

        qry.UseIsNull = true;
        qry.FillManner.Clear();
        foreach (var fld1 in tables[0].Fields)
        {
            // Each field of the first table becomes one output column, named by its alias when
            // that is set and by its field name otherwise, read from "DtName.Name" and typed as a
            // string.
            qry.FillManner.Add(fld1.Id, !string.IsNullOrEmpty(fld1.Alias) ? fld1.Alias : fld1.Name, fld1.DtName + "." + fld1.Name, Enum_RuleFillOp.esFillOpSetVal, fld1.OrdType, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
        }

        qry.DBMSType2 = this.DBMSType2;
        return qry.GetSpec_(this.st);
    }

    /// <summary>
    /// Returns the reminder whose TaskId matches, with its schedule attached. It returns null when
    /// no row is found or any step fails.
    /// </summary>
    public cTmpRmd GetOneByTaskId(int taskId)
    {
        try
        {
            cTmpRmd qry = new cTmpRmd();
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId, "=");
            // When no row is found this returns null without adding an error of its own.
            if (!GetOne(false, "", "", false))
                return null;

     
            qry = _GetBO(0);
            // The schedule is loaded through a separate auto-task repository connected to the same
            // state.
            if (qry.TaskId != 0)
            {
                var m = new ESAutoTaskRepo();
                m.Connect(this.st);
                var sche = m.GetSche(qry.TaskId);

                if (sche == null)
                    base.ThrowError(m.ErrInfo);


                // If the schedule no longer exists in the database, the task link is cleared in
                // both the current and the original value, so callers treat the reminder as having
                // no task. The empty schedule is still attached.
                if (!sche.ExistsInDB)
                {
                    qry.TaskId = 0;
                    qry.TaskId_0 = 0;
                }


                qry.Schedule = sche;
            }
            return qry;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpRmdRepo.GetOneByTaskId: " + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// Builds the date rule condition into qry.Cond and returns the query text for it. qry.Flds
    /// must already be filled, and because qry.Cond is overwritten, calling this twice on the same
    /// object wraps and extends the condition a second time.
    /// </summary>
    public string GetRunSpec(cTmpRmd qry)
    {
        var andWord = " " + ResourceExternal.LoadResString(6306, "") + " ";
        if (!string.IsNullOrEmpty(qry.Cond))
        {
            // An existing condition is put in parentheses, given a prefix and followed by the
            // joining word, so the date test below is appended to it. With an empty Cond the date
            // test becomes the whole condition.
            qry.Cond = ResourceExternal.LoadResString(6308, "") + "(" + qry.Cond + ")" +andWord;
        }

        // The date column is the field whose FldId equals RtfId. If none matches, no condition is
        // built and the Spec already on qry is returned unchanged.
        var fld = qry.Flds.FirstOrDefault(o => o.FldId == qry.RtfId);
        if (fld != null)
        {
            var repo = new ESRtTableRepo();
            repo.Connect(this.m_oConnState);
            var tables = repo.GetAll(new CESType_FilterRtTable() { RtId = qry.RtId }, true);
            // The column is qualified with the name of the table whose DtId matches the field;
            // First throws if no table of this RtId matches.
            var NameField = tables.First(o => o.DtId == fld.DtId).Name + "." + fld.FldName;

            var sql1 = ResourceExternal.LoadResString(6412, "");


            var and1 = ResourceExternal.LoadResString(6585, "");
            var and2 = ResourceExternal.LoadResString(6588, "");
            // Type 0 compares the column's date with today. For example, with type 1 and
            // RmdTimeNum 3 the date compared is three days after today, and with type 2 it is
            // three days before.
            if (qry.RmdTimeType == 0)
            {
                qry.Cond = qry.Cond + $"{sql1}({NameField},'YYYY-MM-DD')= '{DateTime.Now.ToString("yyyy-MM-dd")}'";
            }
            else
            {
                // Day offset for the date match: type 1 uses RmdTimeNum as given, any other
                // non-zero type uses RmdTimeNum negated, so the date compared is that many days
                // before today. The same offset is reused below as hours or
                // minutes.
                var kk = (qry.RmdTimeType == 1) ? qry.RmdTimeNum : qry.RmdTimeNum * -1;
                qry.Cond = qry.Cond + $"{sql1}({NameField},'YYYY-MM-DD')= '{DateTime.Now.AddDays(kk).ToString("yyyy-MM-dd")}'";
                if (qry.RmdTimeUnit == 3)
                {
                    // Unit 3 adds an hour test. With the clock at 10:00 and an offset of 3, the
                    // hour compared is 13.
                    qry.Cond = qry.Cond + $"{andWord}{and1}({NameField})= {DateTime.Now.AddHours(kk).Hour.ToString()}";
                }
                else if (qry.RmdTimeUnit == 2)
                {
                    qry.Cond = qry.Cond + $"{andWord}{and2}({NameField})= {DateTime.Now.AddMinutes(kk).Minute.ToString()}";
                }
            }

            // The query covers every table of the RtId, joined by commas, with the combined
            // condition.
            qry.Spec = this.GetSpec(string.Join(",", tables.Select(o => o.Name)), tables, qry.Cond);
        
        }
        return qry.Spec;
    }

    /// <summary>
    /// Runs the reminder linked to taskId and, when its query returns rows, queues notices for each
    /// listed user. hasAutoRmd ends as 1 only if at least one IM notice was queued. The method
    /// returns false when the reminder cannot be loaded or any step fails.
    /// </summary>
    public bool QrySchedule(int taskId, ref int hasAutoRmd, ref cTmpRmd qry)
    {
        IDBAccessor db = null;
        try
        {
            ClearErr();
            hasAutoRmd = 0;
            qry = null;
            cTmpRmd qrytmp = GetOneByTaskId(taskId);
            if (qrytmp == null)
                return false;
            qry = qrytmp;

            qry.GetFlds(m_oConnState);

            // Trigger type 0 uses the date rule built by GetRunSpec, and type 1 uses TriggerCond
            // over all tables of the RtId. Any other type keeps the Spec as loaded. qry and qrytmp
            // refer to the same object.
            if (qry.TriggerType == 0)
            {
                qrytmp.Spec = GetRunSpec(qry);
            }
            if (qry.TriggerType == 1)
            {
                var repo = new ESRtTableRepo();
                repo.Connect(this.m_oConnState);
                var tables2 = repo.GetAll(new CESType_FilterRtTable() { RtId = qry.RtId }, true);

                //assign updated spec(trigger)
                qrytmp.Spec = GetSpec(string.Join(",", tables2.Select(o => o.Name)), tables2, qry.TriggerCond);
            }


            // The mail queue is connected first with the current state and then with a state whose
            // database is ESSystem. Its accessor is then shared, so mail, SMS and IM notices
            // commit or roll back together.
            var m1 = new ESMailQ();
            m1.Connect(m_oConnState);
            var st2 = m_oConnState;
            st2.db = "ESSystem";
            m1.Connect(st2);
            db = m1.dba;
            m1.JoinTrans(db);

            var m1_0 = new RenteRelQ();
            m1_0.Connect(st2);
            m1_0.JoinTrans(db);

            var m1_1 = new ESImQ();
            m1_1.Connect(st2);
            m1_1.JoinTrans(db);


            hasAutoRmd = 0;
            string spec1 = "";
            int recordNum = 0;
            // Only the row count of the result is used here; the rows themselves are handed to
            // CreateNotice.
            CLDBCommon.IESRecordset rst = GetData((cESQry)qry, ref recordNum, ref spec1, 0, 1);
            if (m_err.HasError())
                return false;

            DateTime now = DateTime.Now;

            // With no matching rows no notices are built, but the shared transaction is still
            // committed below.
            if (rst.rowCount > 0)
            {
                string im = "";
                string subject = "";
                string email = "";
                string smSpec = "";

          
                // All three channels are switched on, and the body is used for the IM, mail and
                // SMS texts. Each user's own options then decide which channels are actually sent.
                qry.RmdByIm = true;
                qry.RmdBySm = true;
                qry.RmdByMail = true;
                qry.AutoRmd = true;
                qry.ImSpec = qry.Body;
                qry.EmailTitle = qry.Title;
                qry.EmailBody = qry.Body;
                qry.SmSpec = qry.Body;


                // CreateNotice is given the reminder and the result rows, and it returns the IM
                // text, subject, mail body and SMS text through its ref parameters.
                CreateNotice(qry, rst, ref im, ref subject, ref email, ref smSpec);

                // The recipients are the users linked to this RtId in ES_v_TmpAclUser with
                // AccState below 2, together with their notice options. The DISTINCT keeps a user
                // listed twice from receiving duplicate notices.
                string spec = "select distinct a.userId,a.userName,a.MobilePhone,a.Email,a.UserLogin,o.NoticeByMail,o.NoticeBySm,o.NoticeByIm " +
                    " from ES_User a, ES_UserOption o, ES_v_TmpAclUser b where b.RtId = ? and a.userId=o.userId and a.userId = b.userId and a.AccState<2";

                CLDBCommon.cESParams par = new cESParams();
                par.SetText(0, "RtId", qry.RtId);
                rst = m_oDba.ExecQuery(spec, par);
                while (!rst.eof)
                {
                    string tel = rst.get_fieldsText("MobilePhone");
                    string mail = rst.get_fieldsText("Email");
                    int userId = rst.get_fieldsInt("UserId");
                    string userName = rst.get_fieldsText("UserName");
                    var noticeByMail = rst.get_fieldsInt("NoticeByMail");
                    var noticeBySm = rst.get_fieldsInt("NoticeBySm");
                    var noticeByIm = rst.get_fieldsInt("NoticeByIm");
                    // A mail is queued only when the user chose mail notices and has an address;
                    // the accessor is passed to Push explicitly.
                    if (noticeByMail == 1 && mail != "")
                    {
                        var mm = new CESType_mail();
                        mm.AppId = this.m_oConnState.loginInfo.appId;
                        mm.Body = email;
                        mm.EmType = CESEnum_mailType.emQryRmd;
                        mm.MailTo = mail;
                        mm.Subject = subject;
                        mm.State = CESEnum_mailState.mailWait;
                        mm.CreTime = DateTime.Now;
                        m1.Push(mm, db);
                    }

                    // An SMS needs both the option and a phone number. RelaId ties it back to this
                    // reminder's id.
                    if (noticeBySm == 1 && tel != "")
                    {
                        var sms = new CESType_SmSend();

                        sms.AppId = this.m_oConnState.loginInfo.appId;
                        sms.MobilePhone = tel;
                        sms.UserId = userId;
                        sms.SmText = smSpec;
                        sms.SmType = CESEnum_SmType.smQryRmd;
                        sms.State = CESEnum_SmState.smwait;
                        sms.RelaId = qry.RmdId.ToString();
                        sms.Pri = 1;
                        sms.UserName = userName;
                        sms.CreTime = DateTime.Now;

                        m1_0.Push(sms);
                    }

                    // IM notices check only the option, since they are addressed by user id and
                    // login. They use the single time captured before the loop, while mail and SMS
                    // take the clock at each push.
                    if (noticeByIm == 1)
                    {
                        var mm = new CESType_Im();


                        mm.AppId = this.m_oConnState.loginInfo.appId;
                        mm.ImBody = im;
                        mm.TaskId = qry.TaskId;
                        mm.UserId = userId;
                        mm.UserName = userName;
                        mm.UserLogin = rst.get_fieldsText("UserLogin");
                        mm.CreTime = now;
                        mm.SendTime = now;
                        mm.SourceType = CESEnum_ImQSourceType.smartRmd;
                        mm.Target = CESEnum_ImQTarget.client;
                        mm.FromDisp = "system";

                        m1_1.Push(mm);

                        hasAutoRmd = 1;
                    }

                    rst.MoveNext();
                }
            }

            // Commits every queued notice at once; this path also runs when nothing was queued.
            db.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            // The flag is reset and, if the shared accessor is still in a transaction, all queued
            // notices are rolled back.
            hasAutoRmd = 0;
            this.SetErr(ex);
            if (db != null && db.inTrans)
            {
                db.RollbackTrans();
            }
        }
        return false;
    }

}
