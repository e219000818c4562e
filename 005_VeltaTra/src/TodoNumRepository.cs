using CLDBCommon;
using System;
using System.Collections.Generic;

public class TodoNum_
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public int UserId { get; set; }
    /// <summary>
    /// 公式ID
    /// </summary>
    public String RtId { get; set; }
    /// <summary>
    /// 公式名称
    /// </summary>
    public String RtName { get; set; }

    public int TaskId { get; set; }
    public String TaskName { get; set; }
    /// <summary>
    /// 此任务条数
    /// </summary>
    public int Num { get; set; }
    /// <summary>
    /// 连接起来做为标识
    /// </summary>
    public String Text
    {
        get { return m_sText; }
    }

    /// <summary>
    /// Set only through SetText; _GetBO fills it with MainTable.ToString for the row using "," as
    /// separator, and it is empty until then.
    /// </summary>
    private String m_sText = "";
    // 任务图标
    public String IconProp = "";
    /// <summary>
    /// 任务已读数量
    /// </summary>
    public int ReadCount { get; set; }

    public void SetText(string s)
    {
        m_sText = s;
    }
}

public class TodoNumRepository : BOSet
{
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_v_MbTodoNum", "", "", "", "");
        this.MainTable.AddField("UserId", ESDataTypes.Int);
        this.MainTable.AddField("RtId", ESDataTypes.String);
        this.MainTable.AddField("RtName", ESDataTypes.String);
        this.MainTable.AddField("TaskId", ESDataTypes.Int);
        this.MainTable.AddField("TaskName", ESDataTypes.String);
        this.MainTable.AddField("Num", ESDataTypes.Int);
        this.MainTable.AddField("IconProp", ESDataTypes.String);
        this.MainTable.AddField("ReadCount",ESDataTypes.Int);


    }

    public TodoNumRepository() { Init_(); }
    public TodoNumRepository(CESTypeConnState st) : this()
    {
        this.Connect(st);
    }

    #region 属性集合工具

    /// <summary>
    /// Reads row i: the initializer sets the main fields, then Text, IconProp and ReadCount come
    /// from the same row.
    /// </summary>
    private TodoNum_ _GetBO(int i = 0)
    {
        TodoNum_ x = new TodoNum_()
        {
            UserId = this.MainTable.GetFldValue<int>("UserId", i),
            RtId = this.MainTable.GetFldValue<string>("RtId", i),
            RtName = this.MainTable.GetFldValue<string>("RtName", i),
            TaskId = this.MainTable.GetFldValue<int>("TaskId", i),
            TaskName = this.MainTable.GetFldValue<string>("TaskName", i),
            Num = this.MainTable.GetFldValue<int>("Num", i)
        };
        x.SetText(this.MainTable.ToString(i, "", ","));
        x.IconProp = this.MainTable.GetFldValue<string>("IconProp", i);
        x.ReadCount = this.MainTable.GetFldValue<int>("ReadCount", i);
        return x;
    }
    /// <summary>
    /// Copies every property back onto the table fields, mirroring _GetBO.
    /// </summary>
    private void _SetBO(TodoNum_ x)
    {
        this.MainTable.SetFldValue("UserId", x.UserId);
        this.MainTable.SetFldValue("RtId", x.RtId);
        this.MainTable.SetFldValue("RtName", x.RtName);
        this.MainTable.SetFldValue("TaskId", x.TaskId);
        this.MainTable.SetFldValue("TaskName", x.TaskName);
        this.MainTable.SetFldValue("Num", x.Num);
        this.MainTable.SetFldValue("IconProp", x.IconProp);
        this.MainTable.SetFldValue("ReadCount", x.ReadCount);
    }
    #endregion
    public List<TodoNum_> GetAll(int userId)
    {
        ClearErr();
        List<TodoNum_> x = new List<TodoNum_>();
        this.ClearValuesAndFilter();

        this.MainTable.SetFilter("UserId", userId);

        if (!this.MainTable.GetList(false,"","RtName"))
        {
            SetErr(MainTable.ErrInfo);
            return x;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            x.Add(_GetBO(i));
        }

        return x;
    }


	/// <summary>
	/// Left empty; rows are mapped by _GetBO with an explicit index.
	/// </summary>
	protected override void GetBO_()
	{
	}

	protected override void SetBO_()
	{
	}
}
