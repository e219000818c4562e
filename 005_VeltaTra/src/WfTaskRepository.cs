/*
 * Reads task rows through MainTable, configured with table ES_WfTask and view ES_v_WxWfTask, and
 * maps them into WfTask objects. Init_ registers the fields once, at construction. Each query then
 * clears earlier values and filters and sets its own filters, always including DelFlag 0 so rows
 * flagged as deleted are skipped. It calls GetOne or GetList, and _GetBO copies the record at an
 * index. GetAll and GetFirstStep record MainTable.ErrInfo through SetErr when the query fails,
 * while GetOne just returns null.
 */
using CLDBCommon;

public class WfTaskRepository : BOSet
{
    #region 公共接口

    public WfTaskRepository()
    {
        Init_();
    }

    public WfTaskRepository(CESTypeConnState st) : this()
    {
        Connect(st);
    }

    /// <summary>
    /// Returns null both when the query fails and when no row matches. Unlike the other lookups, it
    /// neither clears nor sets the error state.
    /// </summary>
    public WfTask? GetOne(int tId)
    {
        WfTask? boe = null;

        ClearValuesAndFilter();
        MainTable.SetFilter("tId", tId);
        MainTable.SetFilter("DelFlag", 0);
        if (MainTable.GetOne() && MainTable.RecordNum > 0)
        {
            boe = _GetBO();
        }
        return boe;
    }

    /// <summary>
    /// Always returns a list, never null. On failure the list is empty and the error is set, so
    /// callers must check the error state to tell a failure from an rtId with no tasks.
    /// </summary>
    public List<WfTask>? GetAll(string rtId)
    {
        ClearErr();
        List<WfTask> boes = new List<WfTask>();
        
        ClearValuesAndFilter();
        MainTable.SetFilter("rtId", rtId);
        MainTable.SetFilter("DelFlag", 0);
        if (MainTable.GetList())
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                WfTask boe = _GetBO(i);
                boes.Add(boe);
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }
        return boes;
    }

    /// <summary>
    /// Selects the task of the given rtId whose TType is 1. When GetOne succeeds with no rows, it
    /// returns null without setting an error.
    /// </summary>
    public WfTask? GetFirstStep(string rtId)
    {
        WfTask? ret = null;
        
        ClearValuesAndFilter();
        MainTable.SetFilter("rtId", rtId);
        MainTable.SetFilter("TType", 1);
        MainTable.SetFilter("DelFlag", 0);
        if (MainTable.GetOne())
        {
            if (MainTable.RecordNum > 0)
            {
                ret = _GetBO();
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }
        return ret;
    }

    // private

    protected override void Init_()
    {
        // The field names registered below are the ones SetFilter and GetFldValue use elsewhere in
        // this class.
        MainTable.SetTableName(tableName: "ES_WfTask", viewName: "ES_v_WxWfTask"); 

        // 流程 id
        MainTable.AddField(fldName: "rtId",
            dataType: ESDataTypes.Text);
        // 流程名称
        MainTable.AddField(fldName: "rtName",
            dataType: ESDataTypes.Text);

        // 任务信息        
        MainTable.AddField(fldName: "tId",
            dataType: ESDataTypes.Integer);  
        MainTable.AddField(fldName: "tName",
            dataType: ESDataTypes.Text);
        MainTable.AddField(fldName: "TType",
            dataType: ESDataTypes.Integer);  
        MainTable.AddField(fldName: "DelFlag",
            dataType: ESDataTypes.Integer);
        MainTable.AddField(fldName: "CanReturn",
            dataType: ESDataTypes.Integer);
        MainTable.AddField(fldName: "SaveRetData",
            dataType: ESDataTypes.Integer);
        MainTable.AddField(fldName: "CanBatchDealWi",
            dataType: ESDataTypes.Integer);
    }

    /// <summary>
    /// Reads record i of the last query result. CanReturn is true for any nonzero value, but
    /// SaveRetData and CanBatchDealWi are true only for exactly 1. A stored 2 in all three
    /// therefore gives true, false, false.
    /// </summary>
    private WfTask _GetBO(int i = 0)
    {
        WfTask boe = new WfTask()
        {
            RtId = MainTable.GetFldValue<string>("rtId",i),
            RtName = MainTable.GetFldValue<string>("rtName",i),
            TaskId = MainTable.GetFldValue<int>("tId",i),
            TaskName = MainTable.GetFldValue<string>("tName",i),
            TType = MainTable.GetFldValue<int>("TType",i),
            CanReturn = MainTable.GetFldValue<int>("CanReturn",i) != 0,
            SaveRetData = MainTable.GetFldValue<int>("SaveRetData",i) == 1,
            CanBatchDealWi = MainTable.GetFldValue<int>("CanBatchDealWi",i) == 1
        };
        return boe;
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
