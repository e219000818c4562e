using CLDBCommon;

/// <summary>
/// 文档管理库集合类
/// </summary>
public class ESDms : BOList<ESDm>
{
    public ESDms() : base() { }
}
