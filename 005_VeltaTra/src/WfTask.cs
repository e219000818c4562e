/// <summary>
/// Plain data holder for one task row as filled by WfTaskRepository, with its integer flag columns
/// already converted to bool.
/// </summary>
public class WfTask
{
    public int TaskId { get; set; }
    public string? TaskName { get; set; }
    public string? RtId { get; set; }
    public string? RtName { get; set; }
    public int TType { get; set; }
    public bool CanReturn { get; set; }
    public bool SaveRetData { get; set; }
    public bool CanBatchDealWi { get; set; }
}
