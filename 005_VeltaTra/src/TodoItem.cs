using CLDBCommon;
using System;
using System.Collections.Generic;


public class TodoItem
{
    /// <summary>
    /// 案件ID
    /// </summary>
    public string RcId { get; set; }
    /// <summary>
    /// 工单ID
    /// </summary>
    public string WiId { get; set; }
    /// <summary>
    /// 父工单编号
    /// </summary>
    public string PiId { get; set; }
    /// <summary>
    /// 任务ID
    /// </summary>
    public int TaskId { get; set; }
    /// <summary>
    /// 工单类型
    /// </summary>
    public int WiType { get; set; }
    /// <summary>
    /// 工单描述
    /// </summary>
    public string WiDesc { get; set; }
    /// <summary>
    /// 状态
    /// </summary>
    public int State { get; set; }
    /// <summary>
    /// 截至时间
    /// </summary>
    public DateTime DlDate { get; set; }


    /// <summary>
    /// 操作公式ID
    /// </summary>
    public string RtId { get; set; }
    /// <summary>
    /// 公式名称
    /// </summary>
    public string RtName { get; set; }
    /// <summary>
    /// 任务名称
    /// </summary>
    public string TaskName { get; set; }
    /// <summary>
    /// 负责人帐号
    /// </summary>
    public string AssignedToLogin { get; set; }
    /// <summary>
    /// 负责人姓名
    /// </summary>
    public string AssignedToName { get; set; }
    /// <summary>
    /// 负责人企业微信id
    /// </summary>
    public string AssignedToWxUserId { get; set; }
    /// <summary>
    /// 负责人钉钉id
    /// </summary>
    public string AssignedToDingUserId { get; set; }
    /// <summary>
    /// 负责人飞书id
    /// </summary>
    public string AssignedToFsUserId { get; set; }
    /// <summary>
    /// 前一工单编号（与运算数据关联）
    /// </summary>
    public string PrevWiId { get; set; }
    /// <summary>
    /// 任务是否为只读模式
    /// </summary>
    public bool ReadOnlyTask { get; set; }

}

/// <summary>
/// 手机端-我的待办列表信息
/// </summary>
public class Todolist : ESBaseObj
{
    public override DBMSTypes DBMSType2 { get; set; }
    public string RtId { get; set; }
    public int TaskId { get; set; }
    public string Title { get; set; }
    public List<TodoItem> Items { get { return m_lItems; } }

    private List<TodoItem> m_lItems = new List<TodoItem>();
    private TodoRepository m_oRepo = new TodoRepository();
    private cTmpRepo m_oTmpRepo = new cTmpRepo();

    public Todolist(CESTypeConnState st)
    {
        m_oRepo.Connect(st);
        m_oTmpRepo.Connect(st);
    }

    public Todolist(CESTypeConnState st, int taskId, int userId) : this(st)
    {

        ErrInfo.Reset();

        List<TodoItem> objs =  m_oRepo.GetAll(taskId, userId);
        if (objs == null)
        {
            this.SetErr(m_oRepo.ErrInfo);
            return;
        }

        m_lItems = objs;

    }
}
