/*
 * Lists one user's completed items for one task from the ES_v_Done view, one page at a time. The
 * constructor registers the view's columns. The connection-state constructor also connects and
 * keeps that state, because the search path needs it for its helper repositories. GetPage sets
 * paging, ordering by ComDate and the task and user filters. With an empty search term it hands
 * off to the base paging. Otherwise it builds a joined SQL condition that matches the term against
 * the record description and, when the template's index spec holds "<T", against indexed columns
 * of the template's data table.
 */
using System;
using CLDBCommon;

namespace EsWeb.Models;

public class MbDoneList : DBQry
{
    /// <summary>
    /// Set only by the connecting constructor, so it stays null after the parameterless one while
    /// the search path still passes it to its repositories.
    /// </summary>
    private CESTypeConnState m_oSt;
    private int m_iTaskId;

    void Init () 
    {
        SetTableName ("ES_v_Done", "", "");
        AddField ("RcId", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("WiId", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("PiId", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("TaskId", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("WiDesc", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("State1", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("ComDate", "", ESDataTypes.rcDateTime, "", "ES_v_Done");
        AddField ("ComBy", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("RtId", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("RtName", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("TaskName", "", ESDataTypes.rcID, "", "ES_v_Done");
        AddField ("IfReadOnly", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("IsFirst", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("LstFiller", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("_del", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("CanWatchWfProc", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("_todoUserCanDel", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("_lockState", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("_lockDeleteState", "", ESDataTypes.rcInt, "", "ES_v_Done");
        AddField ("_procState", "", ESDataTypes.rcInt, "", "ES_v_Done");
    }
    


    public MbDoneList() 
    {
        Init();
    }
    
    
    public MbDoneList (CESTypeConnState st) : this()
    {
        Connect (st, "", "");
        m_oSt = st;
    }

    /// <summary>
    /// Holds the task id from the last GetPage call, or zero before any call.
    /// </summary>
    public int TaskId { get { return m_iTaskId; } }
    
    public bool GetPage (int taskId, int userId, int pageNo, string filter, string rtId)
    {
        m_iTaskId = taskId ;
        ReSetPageNo();
        PageSize = 20;
        SetOrderFld("ComDate", true);
        SetFilter ("TaskId", taskId, "=", null);
        SetFilter ("ComBy", userId, "=", null);

        // Only an exact empty string takes plain paging. A null term fails this test, and
        // _SelectByFilter turns it into an empty term that matches any description.
        if (filter != "")
        {
            return _SelectByFilter(taskId, userId, rtId, filter, pageNo);
        }

        return GetPage (pageNo) ;
    }
    
    bool _SelectByFilter(int taskId, int userId, string rtId, string filter, int pageNo)
    {
        // Doubling single quotes keeps the term inside the N'...' literals below, so O'Neil
        // becomes O''Neil.
        filter = (filter ?? "").Replace("'", "''");

        cTmpRepo repoTmp = new cTmpRepo();
        repoTmp.Connect(m_oSt, "", "");
        cTmp tmp = repoTmp.GetOne(rtId, CESEnum_KeyName.kn_RtId, false, false);
        
        string selFlds = FldNames(EnumFldPrefix.fpTableName);
        string from = "ES_v_Done,ES_RepCase";
        string dt = "";
        string addSql = "";
        string addFrom = "";
        ESRtFieldRepo rfRepo;
        ESRtFields rfs;
        string fldName;
        string sqlCondition;
        string sqlOrderBy = "ComDate";
        IESRecordset rs;

        // Columns are searched only when the template's IndexSpec contains "<T". Otherwise only
        // the record description is matched.
        if (tmp.IndexSpec.IndexOf("<T") > -1)
        {
			// Get datatable and field.
            rfRepo = new ESRtFieldRepo();
            rfRepo.Connect(m_oSt, "", "");

            rfs = rfRepo.GetAllFldsInTmp(rtId);
            fldName = "";
            foreach (ESRtField rf in rfs)
            {
                fldName = SqlHelper.RemoveBrackets(rf.RealName, m_oSt.dbmsType);
                // A field is searched when IndexDesc names it as DtName.fieldName. Brackets are
                // stripped first so the name compares as plain text, and each match adds an OR'd
                // like clause on that table's _wi copy.
                if (tmp.IndexDesc.IndexOf(rf.DtName +  "." + fldName) > -1)
                {
                    dt = rf.DtName;
                    if (addSql == "")
                    {
                        addSql = dt + "_wi." + fldName + " like N'%" + filter + "%' ";
                    }
                    else
                    {
                        addSql = addSql + "or " + dt + "_wi." + fldName + " like N'%" + filter + "%' ";
                    }
                }
            }
            // The last matched data table is joined to the view through its ExcelServerRcId
            // column.
            from = from + "," + dt + "_wi";
			addFrom = " and ES_v_Done.RcId = " + dt + "_wi.ExcelServerRcId";
        }

        // The description test is always added, so with no column clauses the group holds that
        // single test alone.
        if (addSql != "")
        {
            addSql = addSql + "or ES_RepCase.rcDesc like N'%" + filter + "%' ";
        } else
        {
            addSql = addSql + "ES_RepCase.rcDesc like N'%" + filter + "%'";
        }

        try
        {
            ReSetPageNo();
            // With taskId 5 and userId 9 this gives "TaskId =5 and ComBy =9 and ES_v_Done.RcId =
            // ES_RepCase.RcId and (...)". The OR group sits in parentheses so it cannot loosen the
            // task and user tests.
            sqlCondition = "TaskId =" + taskId.ToString() + " and ComBy =" + userId.ToString() + addFrom +
                                " and ES_v_Done.RcId = ES_RepCase.RcId and (";
            sqlCondition += addSql;
            sqlCondition += ")";
            rs = GetRs(selFlds, from, sqlCondition, new cESParams(), sqlOrderBy, pageNo, true);
            // Failure from GetRs is read from ErrInfo, so a non-empty description returns false
            // before the list is filled.
            if (ErrInfo.ErrDescription != "")
            {
                return false;
            }
            _GetListFromRs(rs, false, 0, false);
            return true;
        }
        catch (Exception e)
        {
            // Exceptions are recorded through SetErr and reported as false, as the ErrInfo path
            // is.
            SetErr(e);
            return false;
        }
    }
}
