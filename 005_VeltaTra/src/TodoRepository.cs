using CLDBCommon;

/// <summary>
/// Repository over the ES_v_Todo view: lists a user's pending work items, finds the items that
/// follow given ones, and loads single items.
/// </summary>
public class TodoRepository : BOSet
{
    #region 公共接口

    public TodoRepository()
    {
        Init_();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so Init_ has declared the fields before Connect
    /// runs.
    /// </summary>
    public TodoRepository(CESTypeConnState st) : this()
    {
        Connect(st);
    }

    /// <summary>
    /// Returns null on a query failure, never an empty list, so callers must tell "failed" apart
    /// from "nothing pending"; rows come newest first by CreDate.
    /// </summary>
    public List<TodoItem> GetAll(int taskId, int userId)
    {
        // Resetting first keeps an error from an earlier call from surviving a successful one.
        ErrInfo.Reset();
        List<TodoItem> boes = new List<TodoItem>();

        // ClearValuesAndFilter removes filters from earlier calls, so the query matches exactly
        // this task and user.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskId", taskId);
        MainTable.SetFilter("UserId", userId);
        if (MainTable.GetList(false, "", "CreDate desc"))
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                TodoItem boe = _GetBO(i);
                boes.Add(boe);
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        return boes;
    }

    /// <summary>
    /// wiId may hold several ids joined by commas; each becomes its own bound parameter, so "a,b,c"
    /// yields "in (? ,? ,?)" with three parameters.
    /// </summary>
    public List<TodoItem> GetNextStep(string wiId)
    {
        // Example: wiId "w1,w2", where item w3 follows w1 and is assigned to two users, yields one
        // item, w3, with PrevWiId w1 and both users in its assignee fields.
        List<TodoItem> ret = new List<TodoItem>();
        ErrInfo.Reset();

        cESParams aoParams = new cESParams();
        
        string sql = @"SELECT todo.RtId,todo.RtName,todo.TaskId,todo.TaskName,todo.WiId,todo.RcId,todo.PiId,todo.WiType,todo.State,todo.WiDesc,
        todo.DlDate,todo.UserId,todo.UserLogin,todo.UserName,wilink.PrevWiId,todo.CreDate,todo.IfReadOnly,todo.CanReturn,todo.IsFirst,todo.remindText,
        u.WxUserId,u.DingUserId,u.FsUserId 
        FROM ES_v_Todo todo, ES_v_WiLink wilink, ES_v_User u
        WHERE todo.WiId = wilink.WiId and todo.UserLogin = u.UserLogin
        AND wilink.PrevWiId in (";
        
        // An empty string still splits into one element, so the IN list always gets at least one
        // placeholder and the SQL stays well formed.
        string[] ss = wiId.Split(',');
        // Parts are not trimmed, so "w1, w2" sends " w2" with its leading space as a value. Each
        // parameter gets index i and the name PrevWiId, and the positional placeholders follow the
        // same order.
        for (int i = 0; i < ss.Length; i++)
        {
            aoParams.SetText(i, "PrevWiId", ss[i], false , false, "=");
            if (i != ss.Length - 1)
            {
                sql += "? ,";
            }
            else
            {
                sql += "?) ORDER BY todo.WiId";
            }
        }

        IESRecordset rst = m_oDba.ExecQuery(sql, aoParams);
	    string lastWiId = "";
        // This first object is filled by the first group; later groups get a new one only after
        // the previous one is added.
        TodoItem item = new TodoItem();
	    while (!rst.eof)
        {
        	// WiId is read and compared with lastWiId before any field is copied, so a new item's
        	// fields never mix with the previous one's.
        	string wiId2 = rst.get_fieldsText("WiId");
        	if( wiId2 != lastWiId )
        	{
				// The first row has nothing pending to flush; a new WiId closes the previous item
				// before a fresh one is started.
				if( lastWiId != "" )
				{
		        	ret.Add(item);
        			item = new TodoItem();
		        }
				// These fields come from the first row of each group; if an item follows two of
				// the given ids, only the first row's PrevWiId is kept.
				item.RcId = rst.get_fieldsText("RcId");  
				item.WiId = rst.get_fieldsText("WiId");  
				item.PiId = rst.get_fieldsText("PiId");  
				item.TaskId = rst.get_fieldsInt("TaskId"); 
				// WiDesc is filled from remindText here and in GetWiInfo, while _GetBO reads the
				// WiDesc column itself.
				item.WiDesc = rst.get_fieldsText("remindText");
				item.WiType = rst.get_fieldsInt("WiType"); 
				item.State = rst.get_fieldsInt("State"); 
				item.DlDate = rst.get_fieldsDate("DlDate");  
				item.RtId = rst.get_fieldsText("RtId"); 
				item.AssignedToLogin = rst.get_fieldsText("UserLogin");
				item.AssignedToWxUserId = rst.get_fieldsText("WxUserId");
				item.AssignedToDingUserId = rst.get_fieldsText("DingUserId");
				item.AssignedToFsUserId = rst.get_fieldsText("FsUserId");
				item.AssignedToName = rst.get_fieldsText("UserName");
				item.PrevWiId = rst.get_fieldsText("PrevWiId");  
				item.RtName = rst.get_fieldsText("RtName");
				item.TaskName = rst.get_fieldsText("TaskName");
				// Only an ifReadOnly value of 1 marks the item read-only.
				item.ReadOnlyTask = rst.get_fieldsInt("ifReadOnly") == 1;
        	}
        	else
        	{
				// Extra assignees are appended in row order with "|" between ids, so the nth entry
				// of each id list belongs to the same user; names use "," instead. Two users give
				// "alice|bob".
				item.AssignedToLogin += "|" + rst.get_fieldsText("UserLogin");
				item.AssignedToWxUserId += "|" + rst.get_fieldsText("WxUserId");
				item.AssignedToDingUserId += "|" + rst.get_fieldsText("DingUserId");
				item.AssignedToFsUserId += "|" + rst.get_fieldsText("FsUserId");
				item.AssignedToName += "," + rst.get_fieldsText("UserName");
        	}
        	lastWiId = wiId2;
        	rst.MoveNext();
        }
        // The last group is only added after the loop; without this the final item would be lost.
        // No rows leaves lastWiId empty and returns an empty list.
        if( lastWiId != "" )
        {
        	ret.Add(item);       	
        }
        return ret;
    }

    /// <summary>
    /// The work item as seen by one user; null when that user has no matching row.
    /// </summary>
    public TodoItem? GetWiInfo(string wiId, string userLogin)
    {
        TodoItem? ret = null;
        ErrInfo.Reset();

        cESParams aoParams = new cESParams();

        string sql = @"SELECT todo.RtId,todo.RtName,todo.TaskId,todo.TaskName,todo.WiId,todo.RcId,todo.PiId,todo.WiType,todo.State,todo.WiDesc,
        todo.DlDate,todo.UserId,todo.UserLogin,todo.UserName,todo.CreDate,todo.IfReadOnly,todo.CanReturn,todo.IsFirst,todo.remindText,
        u.WxUserId,u.DingUserId,u.FsUserId 
        FROM ES_v_Todo todo, ES_v_User u
        WHERE todo.UserLogin = u.UserLogin
        and u.UserLogin = ? and todo.WiId = ?";
        // Placeholders are filled in SQL order: the login at index 0, then WiId at index 1.
        aoParams.SetText(0, "UserLogin", userLogin, false, false, "=");
        aoParams.SetText(1, "WiId", wiId, false, false, "=");

        IESRecordset rst = m_oDba.ExecQuery(sql, aoParams);
        // If several rows match, each replaces the one before and the last one is returned.
        while (!rst.eof)
        {
            ret = new TodoItem();
            ret.RcId = rst.get_fieldsText("RcId");
            ret.WiId = rst.get_fieldsText("WiId");
            ret.PiId = rst.get_fieldsText("PiId");
            ret.TaskId = rst.get_fieldsInt("TaskId");
            ret.WiDesc = rst.get_fieldsText("remindText");
            ret.WiType = rst.get_fieldsInt("WiType");
            ret.State = rst.get_fieldsInt("State");
            ret.DlDate = rst.get_fieldsDate("DlDate");
            ret.RtId = rst.get_fieldsText("RtId");
            ret.AssignedToLogin = rst.get_fieldsText("UserLogin");
            ret.AssignedToWxUserId = rst.get_fieldsText("WxUserId");
            ret.AssignedToDingUserId = rst.get_fieldsText("DingUserId");
            ret.AssignedToFsUserId = rst.get_fieldsText("FsUserId");
            ret.AssignedToName = rst.get_fieldsText("UserName");
            // PrevWiId is not selected by this query, so the returned item leaves it unset.
            ret.RtName = rst.get_fieldsText("RtName");
            ret.TaskName = rst.get_fieldsText("TaskName");
            ret.ReadOnlyTask = rst.get_fieldsInt("ifReadOnly") == 1;
            rst.MoveNext();
        }
        return ret;
    }

    /// <summary>
    /// Sets an error and returns null both when the lookup fails and when no row matches.
    /// </summary>
    public TodoItem? GetOne(string wiId)
    {
        // boe stays null on both failure paths; only a successful lookup with at least one row
        // reaches _GetBO, which reads record 0.
        TodoItem? boe = null;

        ClearValuesAndFilter();
        MainTable.SetFilter("WiId", wiId);
        if (GetOne())
        {
            if (MainTable.RecordNum == 0)
            {
                SetErr(String.Format(
                    "待办事项 {0} 不存在，可能它已经被其他人办理过了。"
                    , wiId)
                    );
            }
            else
            {
                boe = _GetBO();
            }
        }
        else
        {
            SetErr(String.Format(
                    "待办事项 {0} 不存在，可能它已经被办理过了。"
                    , wiId)
                    );
        }
        return boe;
    }

    // private

    protected override void Init_()
    {
        // Every field listed here must exist in the view; ifReadOnly is matched by that exact
        // spelling when values are read.
        MainTable.SetTableName("ES_v_Todo"); 

        // 编号,系统生成
        MainTable.AddField(fldName: "RcId",
            dataType: ESDataTypes.Text);
        
        // 工作事项 id
        MainTable.AddField(fldName: "WiId",
            dataType: ESDataTypes.Text);
        
        // 流程实例 id
        MainTable.AddField(fldName: "PiId",
            dataType: ESDataTypes.Text);

        // 任务信息        
        MainTable.AddField(fldName: "TaskId",
            dataType: ESDataTypes.Integer);  
        MainTable.AddField(fldName: "WiType",
            dataType: ESDataTypes.Integer);  
        MainTable.AddField(fldName: "WiDesc",
            dataType: ESDataTypes.Text);

        // 工作状态
        MainTable.AddField(fldName: "State",
            dataType: ESDataTypes.Integer);  
        MainTable.AddField(fldName: "DlDate",
            dataType: ESDataTypes.DateTime);

        // 办理人       
        MainTable.AddField(fldName: "UserId",
            dataType: ESDataTypes.Integer);

        // 流程 id
        MainTable.AddField(fldName: "RtId",
            dataType: ESDataTypes.Text);

        // 创建时间
        MainTable.AddField(fldName: "CreDate",
            dataType: ESDataTypes.DateTime);

        // 用户登录名
        MainTable.AddField(fldName: "UserLogin",
            dataType: ESDataTypes.Text);

        // 用户名称
        MainTable.AddField(fldName: "UserName",
            dataType: ESDataTypes.Text);
        
        // PrevWiId on this mapping comes from the view itself, while GetNextStep reads it from
        // ES_v_WiLink.
        MainTable.AddField(fldName: "PrevWiId",
            dataType: ESDataTypes.Text); 

        MainTable.AddField(fldName: "RtName",
            dataType: ESDataTypes.Text); 
        MainTable.AddField(fldName: "TaskName",
            dataType: ESDataTypes.Text); 
        MainTable.AddField(fldName: "ifReadOnly",
            dataType: ESDataTypes.Integer);
    }

    //待办事项
    private TodoItem _GetBO(int i = 0)
    {
        // Fills only mapped columns, so items from GetAll and GetOne have no Wx, Ding or Fs user
        // ids, which only GetNextStep and GetWiInfo set; i defaults to 0 for the single-row
        // GetOne.
        TodoItem boe = new TodoItem()
        {
            RcId = MainTable.GetFldValue<string>("RcId",i),
            TaskId = MainTable.GetFldValue<int>("TaskId",i),
            WiId = MainTable.GetFldValue<string>("WiId",i),
            PiId = MainTable.GetFldValue<string>("PiId",i),
            WiDesc = MainTable.GetFldValue<string>("WiDesc",i),
            WiType = MainTable.GetFldValue<int>("WiType",i),
            State = MainTable.GetFldValue<int>("State",i),
            DlDate = MainTable.GetFldValue<DateTime>("DlDate",i),
            RtId = MainTable.GetFldValue<string>("RtId",i),
            AssignedToLogin = MainTable.GetFldValue<string>("UserLogin",i),
            AssignedToName = MainTable.GetFldValue<string>("UserName", i),
            PrevWiId = MainTable.GetFldValue<string>("PrevWiId", i),
            RtName = MainTable.GetFldValue<string>("RtName",i),
            TaskName = MainTable.GetFldValue<string>("TaskName",i),
            ReadOnlyTask = MainTable.GetFldValue<int>("ifReadOnly",i) == 1
        };
        return boe;
    }

    /// <summary>
    /// Base hooks are left empty; _GetBO is called directly with a row index instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
