// Display names of the system's own parts,
// read from the resources like ESAutoTask's task type names.

/// <summary>
/// 系统资源名称
/// </summary>
public static class ESResName
{
    /// <summary> 应用监控（系统库中的同步任务以此为应用名） </summary>
    public static string AppSync => ResourceExternal.Name(53160);
}
