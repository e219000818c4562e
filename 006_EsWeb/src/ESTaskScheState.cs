/// <summary>ES_TaskSche.State as ESTaskScheRepo writes it: a pending row is 0 (getNextSch selects State=0),
/// a row is marked executing before its task runs and executed once it succeeded.</summary>
public enum CESEnum_TaskScheState
{
    excuted = 1,
    excuting = 2
}

/// <summary>ES_AutoTask.Enable: a closed task gets no further runs.</summary>
public enum CESEnum_AutoTaskState
{
    close = 0
}
