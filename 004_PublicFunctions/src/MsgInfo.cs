/// <summary>
/// 统一使用的消息结构。
/// </summary>
public class MsgInfo
{
    /// <summary>
    /// 消息内容
    /// </summary>
    public string Body;
    /// <summary>
    /// 动作类型
    /// </summary>
    public CESEnum_IMesop ESop;
    /// <summary>
    /// 不要转发的会话ID，用半角逗号分隔
    /// </summary>
    public string StopSesIds;
    /// <summary>
    /// 消息来源类型
    /// </summary>
    public CESEnum_ImQSourceType SourceType;
    /// <summary>
    /// 来源标识
    /// </summary>
    public string SourceId;
    /// <summary>
    /// 对应 Dispatch 属性值，该属性值具有特殊作用，其意义不是源客户端IP和端口。
    /// </summary>
    public string FromDisp;
    public MsgInfo()
    {
    }
}
