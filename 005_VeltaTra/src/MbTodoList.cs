/*
 * Pages through one user's pending work items for a task in the ES_v_Todo view, twenty rows per
 * page ordered by CreDate, and loads single items by WiId. GetPage sets the task, user and order
 * on the base query. Without search text, the base paging runs. Otherwise _SelectByFilter writes
 * its own join with ES_RepCase, plus a template's _wi table when the template asks for it, and
 * matches the text with LIKE. That search path uses the connection state kept by the connecting
 * constructor.
 */
using CLDBCommon;
using System;
using System.Linq;

public class MbTodoList : DBQry
{
    /// <summary>
    /// Null unless the connecting constructor ran; _SelectByFilter hands it to cTmpRepo and
    /// ESRtFieldRepo.
    /// </summary>
    private CESTypeConnState m_oSt;
    private int m_iTaskId;

    private void Init()
    {
        SetTableName("ES_v_Todo", "", "");

        AddField("RcId", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("WiId", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("PiId", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("TaskId", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("WiType", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("WiDesc", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("State", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("DlDate", "", ESDataTypes.DateTime, "", "ES_v_Todo");
        AddField("UserId", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("RtId", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("CreDate", "", ESDataTypes.DateTime, "", "ES_v_Todo");
        AddField("UserLogin", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("UserName", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("PrevWiId", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("RtName", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("TaskName", "", ESDataTypes.String, "", "ES_v_Todo");
        AddField("ifReadOnly", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("CanReturn", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("IsFirst", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("State1", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_del", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("CanWatchWfProc", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("SaveRetData", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_read", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_todoUserCanDel", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_lockState", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_lockDeleteState", "", ESDataTypes.Int, "", "ES_v_Todo");
        AddField("_lstFiller", "", ESDataTypes.Int, "", "ES_v_Todo");
    }

    public MbTodoList() : base()
    {
        Init();
    }

    public MbTodoList(CESTypeConnState st) : this()
    {
        Connect(st);
        m_oSt = st;
    }


    public int TaskId
    {
        get { return m_iTaskId; }
    }

    /// <summary>
    /// ReSetPageNo clears any earlier page position before the page size and filters are set.
    /// Example: taskId 5, userId 9, empty filter and pageNo 2 ask the base for page 2 of 20-row
    /// pages of task 5 for user 9.
    /// </summary>
    public bool GetPage(int taskId, int userId, int pageNo, string filter, string rtId)
    {
        m_iTaskId = taskId;
        ReSetPageNo();
        PageSize = 20;

        SetOrderFld("CreDate", true);
        SetFilter("TaskId", taskId);
        SetFilter("UserId", userId);

        // Null and empty text take the plain paging path; text of only spaces is not empty and
        // goes to the hand-built search.
        if(!string.IsNullOrEmpty(filter))
        {
            return _SelectByFilter(taskId, userId, rtId, filter, pageNo);
        }
        else
        {
            return GetPage(pageNo);
        }
    }

    /// <summary>
    /// ClearFilter drops the task and user filters GetPage may have left, so only WiId is matched;
    /// zero rows afterwards becomes a custom error and false.
    /// </summary>
    public bool GetOne(string wiId)
    {
        ClearFilter();
        SetFilter("WiId", wiId);
        GetOne();

        if (RecordNum == 0)
        {
            SetErr(string.Format("待办事项 {0} 不存在，可能它已经被其他人办理过了。", wiId), CESEnum_ErrType.Customed, "");
            return false;
        }
        return true;

    }


    /// <summary>
    /// Builds WHERE text such as TaskId =5 and UserId =9 and ES_v_Todo.RcId = ES_RepCase.RcId and
    /// (ES_RepCase.rcDesc like N'%abc%' ESCAPE '''' ), where the N prefix appears only for SQL
    /// Server.
    /// </summary>
    private bool _SelectByFilter(int taskId, int userId, string rtId, string filter, int pageNo)
    {
        //得到rtId对应的rt，是否有fields.如果有的话生成动态sql，否则按照基本过滤。
        cTmpRepo oRepo = new cTmpRepo();
        oRepo.Connect(m_oSt);

        cTmp obj = oRepo.GetOne(rtId);

        // Single quotes are doubled before the text is pasted into the quoted LIKE literals, so
        // it's becomes it''s.
        filter = filter.Replace("'", "''");

        string fromStr = FldNames(EnumFldPrefix.tableName);
        string fromStr2 = "ES_v_Todo,ES_RepCase";
        string tableName = "";
        string whereStr = "";
        string whereStr2 = "";
        string whereStr3 = "";
        // Only templates whose IndexSpec contains "<T" search their own fields; a field counts
        // when its table.column pair appears in IndexDesc.
        if (obj.IndexSpec.IndexOf("<T") >-1)
        {
            ESRtFieldRepo repo = new ESRtFieldRepo();
            repo.Connect(m_oSt);

            ESRtFields objs = repo.GetAllFldsInTmp(rtId);
            string strName = "";
            foreach (var item in objs)
            {
                strName = SqlHelper.RemoveBrackets(item.RealName, dba.DBMSType);
                if (obj.IndexDesc.IndexOf(item.DtName + "." + strName) > -1)
                {
                    tableName = item.DtName;
					// Text with a double quote loses all spaces and quotes, so "a b" becomes ab
					// and is searched as one term; filter stays changed for later fields and for
					// the rcDesc match.
					if (filter.Contains("\""))
					{
						filter = filter.Replace(" ", "").Replace("\"", "");
					}
					// Each non-empty word gets its own LIKE, joined by or: "ab cd" on column X of
					// table T gives T_wi.X like '%ab%' ... or T_wi.X like '%cd%'.
					if (filter.Contains(" "))
                    {
                        
                        foreach (var part in filter.Split(' '))
                        {

                            if (part.Trim() != "")
                            {
                                if (whereStr == "")
                                {
                                    whereStr = tableName + "_wi." + strName + string.Format(" like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + part.Trim() + "%' ESCAPE '''' ";
                                }
                                else
                                {
                                    whereStr = whereStr + "or " + tableName + "_wi." + strName + string.Format(" like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + part.Trim() + "%' ESCAPE '''' ";
                                }
                            }
                        }
                    }
                    else
                    {
                        if (whereStr == "")
                        {
                            whereStr = tableName + "_wi." + strName + string.Format(" like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + filter + "%' ESCAPE '''' ";
                        }
                        else
                        {
                            whereStr = whereStr + "or " + tableName + "_wi." + strName + string.Format(" like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + filter + "%' ESCAPE '''' ";

                        }

                    }
                }
            }
            fromStr2 = fromStr2 + "," + tableName + "_wi";
            whereStr3 = " and ES_v_Todo.RcId = " + tableName + "_wi.ExcelServerRcId";

        }
        // The rcDesc match is always added, so the bracketed group is never empty.
        if(whereStr != "")
        {
            whereStr = whereStr + string.Format("or ES_RepCase.rcDesc like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + filter + "%' ESCAPE '''' ";
        }
        else
        {
            whereStr = whereStr + string.Format("ES_RepCase.rcDesc like {0}'%", ((dba.DBMSType == DBMSTypes.SQLServer) ? "N" : "")) + filter + "%' ESCAPE '''' ";
        }

        whereStr2 = "TaskId =" + taskId + " and UserId =" + userId + whereStr3 + " and ES_v_Todo.RcId = ES_RepCase.RcId and (";
        whereStr2 = whereStr2 + whereStr;
        whereStr2 = whereStr2 + ")";

        string orderStr = "CreDate";

        cESParams prms = new cESParams();
        try
        {
            ReSetPageNo();
            // A non-empty ErrDescription after the query returns false before _GetListFromRs loads
            // rows; an exception is stored through SetErr and also gives false.
            IESRecordset rs = GetRs( fromStr,  fromStr2,  whereStr2,  prms,  orderStr,  pageNo,  true);
            if (ErrInfo.ErrDescription != "")
            {
                return false;
            }
            this._GetListFromRs(rs, false, 0, false);
            return true;
        }
        catch (Exception Ex)
        {
            SetErr(Ex);
            return false;
        }
    }

    /// <summary>
    /// 得到进行中的任务。
    /// </summary>

    public IESRecordset GetDoingList(int userId)
    {
        // Returns the raw recordset of items checked out by userId from ES_v_MbDoing, or null with
        // a stored error if the query throws.
        cESParams prms = new cESParams();
        string whereStr = "CheckoutBy = " + userId;


        try
        {
            return GetRs("TName, WiDesc, RtId, TId, rtName, CheckoutBy, IconProp, WiDesc ", "ES_v_MbDoing", whereStr, prms, "", 0, true);
        }
        catch (Exception ex)
        {
            SetErr("Error in cWorkItemRepo.GetDoingList: " + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
}
