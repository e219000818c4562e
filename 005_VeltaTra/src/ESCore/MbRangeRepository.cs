/*
 * Maps rows of the ES_MbRange table to MbRange objects and back, and loads each range's detail
 * list and range items through two sub-repositories created from the same connection state. Every
 * operation first calls ClearValuesAndFilter because all of them share the one MainTable buffer
 * for filters and field values. Writes run between BeginTrans and CommitTrans, with EndTrans in a
 * finally block: Save stores the detail list first, then the range row, then the items under
 * consecutive ids. Clear removes a scenario's ranges and their dependent chart and inventory rows
 * with raw SQL, deleting child rows first. XML export turns the stored field ids into full field
 * names, and import resolves those names against the target ESRtTables back to ids before saving
 * the ranges as new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CLDBCommon;
using Newtonsoft.Json;

namespace ESCore;

/// <summary>
///数据库表 ES_MbRange 的维护。
/// </summary>
public class MbRangeRepository : BOSet
{
    /// <summary>
    /// Loads, saves and deletes the range's items. It is created only by the constructor that takes
    /// a CESTypeConnState, so an instance built with the parameterless constructor has it null.
    /// </summary>
    private MbRangeItemRepository m_oMbRangeItemRep;
    /// <summary>
    /// Loads and saves the detail list referenced by ListId. Like the item repository, it is
    /// created only by the CESTypeConnState constructor.
    /// </summary>
    private MbListRepository m_oMbListRep;

    #region  私有方法： private Methods

    /// <summary>
    /// Declares the ES_MbRange columns in the order the table buffer knows them. _GetBO and _SetBO
    /// read and write these columns by the same names, so a renamed column must be changed in all
    /// three places.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbRange","","","","");
		// RangeId is the only column given an id source (SysIdMbRangeId); every other column is
		// declared with CESEnum_SysId.none.
		MainTable.AddField("RangeId",ESDataTypes.ES_int,"","",0,true,CESEnum_SysId.SysIdMbRangeId, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("PageId",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("RangeShowTitle",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("RangeTitle",ESDataTypes.ES_string,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("TabId",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("ShowType",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","", false,false,true,true);
		MainTable.AddField("ListId",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("RangeOrder",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","", false,false,true,true);
		MainTable.AddField("AutoExpend",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("TitleStyle",ESDataTypes.ES_string,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("UpdTime",ESDataTypes.ES_DateTime,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("ScenarioId",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("RecLayout",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("HideLabel",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("ColNumEachNum",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("FldTitlePos",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("FstRowLabel",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("DftState",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("LeftFixColNum",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("ListTitleFldId",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("FldsInList",ESDataTypes.ES_string,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
        MainTable.AddField("FldsInGrid",ESDataTypes.ES_string,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("FontSize",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("CrossMark",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("Style",ESDataTypes.ES_string,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("MultiFldArrange",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
		MainTable.AddField("ContainTitle",ESDataTypes.ES_int,"","",0,false,CESEnum_SysId.none, false,"","",0,false,true,"",0,"","",false,false,true,true);
    }

    #endregion  私有方法： p_Function

    #region 构造函数

    /// <summary>
    /// 缺省构造函数。
    /// </summary>
    public MbRangeRepository(): base()
    {
        Init_();
    }


    /// <summary>
    /// This is the constructor to use for any database work: it connects this repository and
    /// creates both sub-repositories on the same connection state.
    /// </summary>
    public MbRangeRepository(CESTypeConnState st): this()
    {
        Connect(st, "", "");
        m_oMbRangeItemRep = new MbRangeItemRepository(st);
        m_oMbListRep = new MbListRepository(st);
    }

    /// <summary>
    /// Hides the base JoinTrans so that both sub-repositories join the same operator x. Because of
    /// that, the list and item writes made inside Save and Delete run under the same operator as
    /// the range row.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        _ConnectTablesToDba();
        m_oMbRangeItemRep.JoinTrans(x);
        m_oMbListRep.JoinTrans(x);
    }

    /// <summary>
    /// Builds one MbRange from row i of the last MainTable query, so it must be called after a
    /// successful GetList or GetOne. The nested list and items are loaded with extra queries per
    /// call.
    /// </summary>
    private MbRange _GetBO(int i = 0, int LinkType = 0, bool withRangeItem = true)
    {
        var RangeBO = new MbRange();
        RangeBO.RangeId = MainTable.GetFldValue<int>("RangeId", i);
        RangeBO.PageId = MainTable.GetFldValue<int>("PageId", i);
        RangeBO.RangeShowTitle = MainTable.GetFldValue<int>("RangeShowTitle", i);
        RangeBO.RangeTitle = MainTable.GetFldValue<string>("RangeTitle", i);
        RangeBO.TabId = MainTable.GetFldValue<int>("TabId", i);
        RangeBO.ShowType = (Enum_RangeShowType)MainTable.GetFldValue<int>("ShowType", i);
        RangeBO.ListId = MainTable.GetFldValue<int>("ListId", i);
        RangeBO.RangeOrder = MainTable.GetFldValue<int>("RangeOrder", i);
        RangeBO.AutoExpend = MainTable.GetFldValue<int>("AutoExpend", i);
        RangeBO.TitleStyle = MainTable.GetFldValue<string>("TitleStyle", i);
        RangeBO.ScenarioId = MainTable.GetFldValue<int>("ScenarioId", i);
        RangeBO.RecLayout = MainTable.GetFldValue<int>("RecLayout", i);
        RangeBO.HideLabel = MainTable.GetFldValue<int>("HideLabel", i);
        RangeBO.ColNumEachNum = MainTable.GetFldValue<int>("ColNumEachNum", i);
        RangeBO.FldTitlePos = (Enum_RangeFldTitlePos)MainTable.GetFldValue<int>("FldTitlePos", i);
        RangeBO.FstRowLabel = MainTable.GetFldValue<int>("FstRowLabel", i);
        RangeBO.DftState = MainTable.GetFldValue<int>("DftState", i);
        RangeBO.LeftFixColNum = MainTable.GetFldValue<int>("LeftFixColNum", i);
        RangeBO.ListTitleFldId = MainTable.GetFldValue<int>("ListTitleFldId", i);
        RangeBO.FldsInList = MainTable.GetFldValue<string>("FldsInList", i);
        RangeBO.FldsInGrid = MainTable.GetFldValue<string>("FldsInGrid", i);
        RangeBO.FontSize = MainTable.GetFldValue<int>("FontSize", i);
        RangeBO.CrossMark = MainTable.GetFldValue<int>("CrossMark", i);
        RangeBO.Style = MainTable.GetFldValue<string>("Style", i);
        RangeBO.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)MainTable.GetFldValue<int>("MultiFldArrange", i);
        // Only a stored value of 1 becomes true; 0 or any other number reads as false.
        RangeBO.ContainTitle = MainTable.GetFldValue<int>("ContainTitle", i) == 1 ;
        // A ListId of 0 means the range has no detail list. Otherwise LinkType is passed unchanged
        // to the list repository's GetOne.
        if (RangeBO.ListId != 0)
        {
            RangeBO.DetailList = m_oMbListRep.GetOne(RangeBO.ListId, LinkType);
        }
        // The scenario overloads pass false here and attach items themselves from a single batched
        // query.
        if (withRangeItem)
        {
            RangeBO.Items = m_oMbRangeItemRep.GetAll(RangeBO.RangeId);
        }
        return RangeBO;
    }

    /// <summary>
    /// Writes x into the current MainTable values, so callers clear the buffer first and then call
    /// Add2DB or Update2DB. Enums are stored as ints and ContainTitle as 1 or 0, which mirrors the
    /// way _GetBO reads them back.
    /// </summary>
    private void _SetBO(MbRange x)
    {
        MainTable.SetFldValue("RangeId", x.RangeId, x.RangeId, 0);
        MainTable.SetFldValue("PageId", x.PageId);
        MainTable.SetFldValue("RangeShowTitle", x.RangeShowTitle);
        MainTable.SetFldValue("RangeTitle", x.RangeTitle);
        MainTable.SetFldValue("TabId", x.TabId);
        MainTable.SetFldValue("ShowType", x.ShowType);
        MainTable.SetFldValue("ListId", x.ListId);
        MainTable.SetFldValue("RangeOrder", x.RangeOrder);
        MainTable.SetFldValue("AutoExpend", x.AutoExpend);
        MainTable.SetFldValue("TitleStyle", x.TitleStyle);
        MainTable.SetFldValue("ScenarioId", x.ScenarioId);
        MainTable.SetFldValue("RecLayout", x.RecLayout);
        MainTable.SetFldValue("HideLabel", x.HideLabel);
        MainTable.SetFldValue("ColNumEachNum", x.ColNumEachNum);
        MainTable.SetFldValue("FldTitlePos", (int)x.FldTitlePos);
        MainTable.SetFldValue("FstRowLabel", x.FstRowLabel);
        MainTable.SetFldValue("DftState", x.DftState);
        MainTable.SetFldValue("LeftFixColNum", x.LeftFixColNum);
        MainTable.SetFldValue("ListTitleFldId", x.ListTitleFldId);
        MainTable.SetFldValue("FldsInList",x.FldsInList);
        MainTable.SetFldValue("FldsInGrid",x.FldsInGrid);
        MainTable.SetFldValue("FontSize", x.FontSize);
        MainTable.SetFldValue("CrossMark", x.CrossMark);
        MainTable.SetFldValue("Style", x.Style);
        MainTable.SetFldValue("MultiFldArrange", (int)x.MultiFldArrange);
        MainTable.SetFldValue("ContainTitle", x.ContainTitle ? 1 : 0);
    }

    #endregion 构造函数

    #region 业务方法：Business Methods

    /// <summary>
    /// 读取指定PageId的所有记录。
    /// </summary>
    /// <returns>返回一个列表，其类型为MbRange，请参阅MbRange。</returns>
    public List<MbRange> GetAll(int pageId, int LinkType = 0)
    {
        // Returns every range on a page with its items, and its detail list where ListId is
        // non-zero.
        List<MbRange> RangeBOList = new List<MbRange>();
        ClearValuesAndFilter();
        MainTable.SetFilter("PageId", pageId);

        // On a query failure the error is recorded and an empty list is returned, not null.
        // Callers must check ErrInfo to tell a failure apart from a page with no ranges.
        if (MainTable.GetList()==false)
        {
            SetErr(MainTable.ErrInfo);
            return RangeBOList;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            // Each row triggers its own item query, plus a list query when ListId is non-zero, so
            // a page with 10 ranges issues at least 10 more queries.
            var RangeBO = _GetBO(i, LinkType);
            RangeBOList.Add(RangeBO);
        }

        return RangeBOList;
    }

    /// <summary>
    /// A call with a single int argument binds to this overload, not to GetAll(pageId, LinkType),
    /// because C# prefers the candidate that needs no default parameter. To filter by page, pass
    /// LinkType explicitly.
    /// </summary>
    public List<MbRange> GetAll(int scenarioId)
    {
        List<MbRange> RangeBOList = new List<MbRange>();
        ClearValuesAndFilter();
        MainTable.SetFilter("ScenarioId", scenarioId);

        if (MainTable.GetList() == false)
        {
            SetErr(MainTable.ErrInfo);
            return RangeBOList;
        }
        // The range ids are collected first so that the items of all ranges can be fetched in one
        // query instead of one query per range.
        List<int> rangeIds = new List<int>();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rangeIds.Add(MainTable.GetFldValue<int>("RangeId", i));
        }
        // The ids are joined with commas; for example, ranges 7 and 9 give "7,9".
        List<MbRangeItem> itemList = m_oMbRangeItemRep.GetAll(string.Join(",", rangeIds));
        // When there are no items for any range in the scenario, the ranges are still returned,
        // each with an empty item list, as in the string-id overload below.
        if (rangeIds.Count > 0)
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                var RangeBO = _GetBO(i, 0, false);
                // Items are matched to ranges in memory by RangeId. With ranges 7 and 9, the items
                // with RangeId 7 go to range 7 and the rest that match 9 go to range 9.
                RangeBO.Items = itemList.Where(o => o.RangeId == RangeBO.RangeId).ToList();
                RangeBOList.Add(RangeBO);
            }
        }
        return RangeBOList;
    }

    /// <summary>
    /// scenarioIds is a comma-separated id list used in an IN filter. Unlike the int overloads,
    /// this one returns null on any failure, including a failed item query, and returns an empty
    /// list when no ranges match.
    /// </summary>
    public List<MbRange> GetAll(string scenarioIds)
    {
        List<MbRange> RangeBOList = new List<MbRange>();
        ClearValuesAndFilter();
        MainTable.SetFilterIn("ScenarioId", scenarioIds);

        if (MainTable.GetList() == false)
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        List<int> rangeIds = new List<int>();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rangeIds.Add(MainTable.GetFldValue<int>("RangeId", i));
        }
        if (rangeIds.Count > 0)
        {
            // The item query runs only when at least one range was found, so an empty id string is
            // never passed to it.
            List<MbRangeItem> itemList = m_oMbRangeItemRep.GetAll(string.Join(",", rangeIds));
            if (itemList == null)
            {
                SetErr(m_oMbRangeItemRep.ErrInfo);
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                var RangeBO = _GetBO(i, 0, false);
                RangeBO.Items = itemList.Where(o => o.RangeId == RangeBO.RangeId).ToList();
                RangeBOList.Add(RangeBO);
            }
        }
        return RangeBOList;
    }

    /// <summary>
    /// Returns null when the query fails or no row has this RangeId, with the reason in ErrInfo.
    /// </summary>
    public MbRange GetOne(int rangeId)
    {
        MbRange RangeBO = new MbRange();
        ClearValuesAndFilter();
        MainTable.SetFilter("RangeId", rangeId);

        if (MainTable.GetOne()==false)
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        else
        {
            // Maps row 0 of the single-row result, with its items, using LinkType 0 for the detail
            // list.
            return _GetBO();
        }
    }

    /// <summary>
    /// Inserts x as a new range together with its detail list and items, and writes the generated
    /// ids back into x. x.Items must not be null, because its Count is read. An exception is caught
    /// and reported through SetErr, and the method then returns false.
    /// </summary>
    public bool Save(MbRange x)
    {
        var isConnected = false;
        try
        {
            BeginTrans(ref isConnected);
            ClearValuesAndFilter();
            // Only the two detail-tab show types save DetailList. For any other show type,
            // x.ListId is stored exactly as given.
            if (x.ShowType == Enum_RangeShowType.DetailTabShowFlds || x.ShowType == Enum_RangeShowType.DetailTabShowList)
            {
                var list = x.DetailList;
                if (list != null)
                {
                    // An early return false leaves without reaching CommitTrans, while the finally
                    // block still calls EndTrans with the connection flag.
                    if (!SaveDetailList(ref list))
                    {
                        return false;
                    }
                    // The list is saved before the range row so that the row can store the list's
                    // id.
                    x.ListId = list.ListId;
                }
            }
            _SetBO(x);
            // A new id is generated only when RangeId is 0. A non-zero RangeId is inserted as
            // given, subject to the uniqueness check.
            if (MainTable.Add2DB(checkUnique:true, generateSysId:x.RangeId == 0) == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // Reads the id back from the buffer, because Add2DB may have just generated it.
            x.RangeId = MainTable.GetFldValue<int>("RangeId");
            // Asks for a sysid for all items at once and then numbers them upward. With 3 items
            // and a returned value of 500, the items get ItemIds 500, 501 and 502, each linked to
            // the new RangeId.
            var sysid = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdMbRangeItemId, x.Items.Count);
            foreach (var item in x.Items)
            {
                item.RangeId = x.RangeId;
                item.ItemId = sysid;
                if (!m_oMbRangeItemRep.Save(item))
                {
                    SetErr(m_oMbRangeItemRep.ErrInfo);
                    return false;
                }
                sysid = sysid + 1;
            }
            // The result of CommitTrans becomes the result of Save.
            return CommitTrans(ref isConnected);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbRangeRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isConnected);
        }
    }
    
    /// <summary>
    /// The list is passed by ref because the list repository may replace it. Save reads ListId from
    /// whatever object comes back.
    /// </summary>
    private bool SaveDetailList(ref MbList detailList)
    {
        if (m_oMbListRep.SaveDetailList(ref detailList) == false)
        {
            SetErr(m_oMbListRep.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Deletes the range row first, then each item listed in x.Items, then the detail list by
    /// x.ListId. The children are taken from the object passed in; they are not queried from the
    /// database.
    /// </summary>
    public bool Delete(MbRange x)
    {
        var isConnected = false;
        bool ret;
        try
        {
            BeginTrans(ref isConnected);
            ClearValuesAndFilter();
            MainTable.SetFilter("RangeId", x.RangeId);
            if (MainTable.Delete() == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // With a null Items, no item rows are deleted.
            if (x.Items != null)
            {
                foreach (var item in x.Items)
                {
                    if (m_oMbRangeItemRep.Delete(item) == false)
                    {
                        SetErr(m_oMbRangeItemRep.ErrInfo);
                        return false;
                    }
                }
            }
            // A ListId of 0 means there is no detail list to delete.
            if (x.ListId != 0)
            {
                m_oMbListRep.Delete(x.ListId);
            }

            ret = CommitTrans(ref isConnected);
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in MbChartItemRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isConnected);
        }
    }

    /// <summary>
    /// Left empty; the mapping is done by _GetBO and _SetBO, which take a row index and the MbRange
    /// object explicitly.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
	
	/// <summary>
	/// Deletes every range of a scenario and its dependent rows in one transaction. Exceptions are
	/// caught, recorded with SetErr, and the method returns false.
	/// </summary>
	public bool Clear(int scenarioId)
	{
		var isConnected = false;
		try
		{
			BeginTrans(ref isConnected);
			// The same parameter set feeds all six statements, each of which has exactly one
			// placeholder for ScenarioId.
			CLDBCommon.cESParams p = new CLDBCommon.cESParams();
			p.SetInt(0, "ScenarioId", scenarioId);
			// Chart items and charts are deleted before the range items, and inventory items
			// before their lists, because every subquery reaches its ids through ES_MbRangeItem
			// and ES_MbRange. If those tables were emptied first, the subqueries would find
			// nothing.
			string sqlStr = "delete from ES_MbChartItem where ChartId In (select ChartId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ChartId > 0)";
            m_oDba.ExecSql(ref sqlStr, p);
			sqlStr = "delete from ES_MbChart where ChartId In (select ChartId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ChartId > 0)";
            m_oDba.ExecSql(ref sqlStr, p);
			sqlStr = "delete from ES_MbInventoryItem where ListId In (select ListId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ListId > 0)";
            m_oDba.ExecSql(ref sqlStr, p);
			sqlStr = "delete from ES_MbInventoryList where ListId In (select ListId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ListId > 0)";
            m_oDba.ExecSql(ref sqlStr, p);
			sqlStr = "delete from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?)";
            m_oDba.ExecSql(ref sqlStr, p);
			// The range rows go last, because every earlier statement selects its RangeIds from
			// them.
			sqlStr = "delete from ES_MbRange where ScenarioId=?";
            m_oDba.ExecSql(ref sqlStr, p);
			
			return CommitTrans(ref isConnected);
		}
		catch(Exception ex)
		{
			SetErr(ex);
			return false;
		}
		finally
		{
			EndTrans(isConnected);
		}
	}

    /// <summary>
    /// Rewrites the mapped columns of an existing range. The items and the detail list are not
    /// touched.
    /// </summary>
    public bool Update(MbRange x)
    {
        var isConnected = false;
        try
        {
            BeginTrans(ref isConnected);
            ClearValuesAndFilter();
            _SetBO(x);
            if (MainTable.Update2DB() == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref isConnected);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(isConnected);
        }
    }

    /// <summary>
    /// Imports every direct child element named MbRange under node into the given page and
    /// scenario. A null node counts as success.
    /// </summary>
    public bool FromXml(XmlElement? node, int pageId, ESRtTables rtts, int scenarioId)
    {
        if (node == null)
        {
            return true;
        }
        // Every child node is cast to XmlElement, so node is expected to hold only element
        // children.
        foreach (XmlElement eachNode in node.ChildNodes)
        {
            if (eachNode.Name != "MbRange")
            {
                continue;
            }
            // Stops at the first failing range. Ranges handled before it have already gone through
            // Save.
            if (!_FromXml(eachNode, pageId, rtts, scenarioId))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds one MbRange from the XML, resolving names to ids through rtts, and saves it as a new
    /// range. Int32.Parse throws on a missing attribute, because GetAttribute returns "" for it,
    /// and this method does not catch that exception.
    /// </summary>
    public bool _FromXml(XmlElement node, int pageId, ESRtTables rtts, int scenarioId)
    {
        if (node == null)
        {
            return true;
        }
        var RtName = node.GetAttribute("RtName");
        var DtName = node.GetAttribute("DtName");
        // The table is looked up by the DtName attribute, and TabId is taken from that table's Id.
        var rt = rtts.Item(DtName);
        if (rt == null)
        {
            SetErr(RtName + " not found.", CESEnum_ErrType.Customed);
            return false;
        }
        // x.TabId is assigned from this variable before the field loops below reuse TabId, so the
        // range keeps the table id.
        var TabId = rt.Id;
        var x = new MbRange();
        x.ScenarioId = scenarioId;
        // RangeId 0 makes Save generate a new id. ListId 0 stays in place unless an MbList child
        // supplies one.
        x.RangeId = 0;
        x.PageId = pageId;
        x.RangeShowTitle = Int32.Parse(node.GetAttribute("RangeShowTitle"));
        x.RangeTitle = node.GetAttribute("RangeTitle");
        x.TabId = TabId;
        x.ShowType = (Enum_RangeShowType)Int32.Parse(node.GetAttribute("ShowType"));
        x.ListId = 0;
        x.RangeOrder = Int32.Parse(node.GetAttribute("RangeOrder"));
        // A missing AutoExpend attribute defaults to 1, not 0.
        if (node.HasAttribute("AutoExpend"))
        {
            x.AutoExpend = Int32.Parse(node.GetAttribute("AutoExpend"));
        }
        else
        {
            x.AutoExpend = 1;
        }
        x.TitleStyle = node.GetAttribute("TitleStyle");
        if (node.SelectSingleNode("MbList") != null)
        {
            XmlElement MbList = (XmlElement)node.SelectSingleNode("MbList");
            int listId = 0;
            // The list is imported by a separate MbListRepository on the same connection state,
            // and its new id is returned through listId.
            MbListRepository listRepository = new MbListRepository(st);
            if (!listRepository.FromXml(MbList, rtts, ref listId))
            {
                SetErr(listRepository.ErrInfo);
                return false;
            }
            x.ListId = listId;
        }
        // The layout attributes are read only when RecLayout is present. When it is, all of the
        // parsed attributes below are required.
        if (node.HasAttribute("RecLayout"))
        {
            string FldsInList="";
            string FldsInGrid = "";
            string FldNamesTotalsInGrid="";
            int fldId = 0;
            FldsInList = node.GetAttribute("FldsInList");
            if (!string.IsNullOrEmpty(FldsInList))
            {
                // The attribute holds JSON whose FldNames part lists Table.Field names. FldIds and
                // FldNames are then rebuilt from scratch.
                var fldList = JsonConvert.DeserializeObject<FldIdNames>(FldsInList);
                string[] fldNames=fldList.FldNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                fldList.FldNames = "";
                fldList.FldIds = "";
                foreach(var name in fldNames)
                {
                    fldId =0;
                    // TabId and fldId are reset to 0 before each lookup, so no value carries over
                    // from the previous name.
                    TabId = 0;
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Each name must contain a dot; the part before it is the table and the
                        // part after it is the field.
                        rtts.FindRtfsByFullName(name.Split('.')[0], name.Split('.')[1], ref TabId, ref fldId);
                    }
                    // For example, if "Orders.Amount" resolves to table 12 and field 345, then
                    // "12.345" is added to FldIds and "Amount" to FldNames.
                    Pubfunc.f_appItemToList(TabId.ToString() + "." + fldId.ToString(), ref fldList.FldIds);
                    Pubfunc.f_appItemToList(name.Split('.')[1], ref fldList.FldNames);
                }
                x.FldsInList = JsonConvert.SerializeObject(fldList);
            }
            FldsInGrid = node.GetAttribute("FldsInGrid");
            if (!string.IsNullOrEmpty(FldsInGrid))
            {
                var fldList = JsonConvert.DeserializeObject<FldIdNames>(FldsInGrid);
                string[] fldNames = fldList.FldNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                fldList.FldNames = "";
                fldList.FldIds = "";
                fldList.Totals = "";
                foreach (var name in fldNames)
                {
                    fldId = 0;
                    TabId = 0;
                    if (!string.IsNullOrEmpty(name))
                    {
                        rtts.FindRtfsByFullName(name.Split('.')[0], name.Split('.')[1], ref TabId, ref fldId);
                    }
                    Pubfunc.f_appItemToList(TabId.ToString() + "." + fldId.ToString(), ref fldList.FldIds);
                    Pubfunc.f_appItemToList(name.Split('.')[1], ref fldList.FldNames);
                }
                // Totals is rebuilt from field names into the same "table.field" id form, and
                // Totals ids come only from this attribute.
                FldNamesTotalsInGrid = node.GetAttribute("FldNamesTotalsInGrid");
                if (!string.IsNullOrEmpty(FldNamesTotalsInGrid))
                {
                    // This split keeps empty entries, and an empty entry skips the lookup, which
                    // adds "0.0".
                    fldNames = FldNamesTotalsInGrid.Split(',');
                    foreach (var name in fldNames)
                    {
                        fldId = 0;
                        TabId = 0;
                        if (!string.IsNullOrEmpty(name))
                        {
                            rtts.FindRtfsByFullName(name.Split('.')[0], name.Split('.')[1], ref TabId, ref fldId);
                        }
                        Pubfunc.f_appItemToList(TabId.ToString() + "." + fldId.ToString(), ref fldList.Totals);
                    }
                }
                x.FldsInGrid = JsonConvert.SerializeObject(fldList);
            }
            x.RecLayout = Int32.Parse(node.GetAttribute("RecLayout"));
            x.HideLabel = Int32.Parse(node.GetAttribute("HideLabel"));
            x.ColNumEachNum = Int32.Parse(node.GetAttribute("ColNumEachNum"));
            x.FldTitlePos = (Enum_RangeFldTitlePos)Int32.Parse(node.GetAttribute("FldTitlePos"));
            x.FstRowLabel = Int32.Parse(node.GetAttribute("FstRowLabel"));
            x.DftState = Int32.Parse(node.GetAttribute("DftState"));
            x.LeftFixColNum = Int32.Parse(node.GetAttribute("LeftFixColNum"));
            // Only the field id of the list title field is stored; the table id found with it is
            // dropped.
            var listTitleFld = node.GetAttribute("ListTitleFldName");
            if (!string.IsNullOrEmpty(listTitleFld))
            {
                fldId = 0;
                TabId = 0;
                if (!string.IsNullOrEmpty(listTitleFld))
                {
                    rtts.FindRtfsByFullName(listTitleFld.Split('.')[0], listTitleFld.Split('.')[1], ref TabId, ref fldId);
                }
                x.ListTitleFldId = fldId;
            }
            x.FontSize = Int32.Parse(node.GetAttribute("FontSize"));
            x.CrossMark = Int32.Parse(node.GetAttribute("CrossMark"));
            x.Style = node.GetAttribute("Style");
        }
        // MultiFldArrange and ContainTitle are optional and keep the MbRange defaults when they
        // are absent.
        if (node.HasAttribute("MultiFldArrange"))
        {
            x.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)Int32.Parse(node.GetAttribute("MultiFldArrange"));
        }
        if (node.HasAttribute("ContainTitle"))
        {
            x.ContainTitle = Int32.Parse(node.GetAttribute("ContainTitle")) == 1;
        }
        var rangeItemRep = new MbRangeItemRepository(st);
        // The items are read from the MbRangeItems child and saved by Save under ids from one
        // consecutive block.
        XmlElement rangeItemNode = (XmlElement)node.SelectSingleNode("MbRangeItems");
        List<MbRangeItem> rangeItemList = new List<MbRangeItem>();
        if (!rangeItemRep.FromXml(rangeItemNode, rtts, ref rangeItemList))
        {
            SetErr(rangeItemRep.ErrInfo);
            return false;
        }
        x.Items = rangeItemList;
        if (!Save(x))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Exports all ranges of a page as one MbRanges element string, with each range's items and
    /// detail list nested inside it.
    /// </summary>
    internal string ToXml_ByPage(int pageId, ESRtTables rtts, int linkType)
    {
        try
        {
            // Both arguments are passed, so this call binds to the page overload and not to the
            // scenario overload.
            var items = GetAll(pageId, linkType);
            var xmlO = new XmlDocument();
            XmlElement xmlSubE;
            XmlElement xmlE = xmlO.CreateElement("MbRange");
            XmlElement xmlResults = xmlO.CreateElement("MbRanges");
            foreach (var item in items)
            {
                // LoadXml replaces the contents of the shared document. Each loaded root element
                // is then moved into xmlResults, which belongs to the same document, so the next
                // LoadXml does not remove it.
                xmlO.LoadXml(_ToXml(item, rtts));
                xmlSubE = xmlO.DocumentElement;
                xmlResults.AppendChild(xmlSubE);
            }
            xmlE.AppendChild(xmlResults);
            // The MbRange wrapper is discarded; InnerXml returns just the MbRanges element, which
            // is "<MbRanges />" when the page has no ranges.
            return xmlE.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }

    }

    internal string ToXml_ByScenario(int scenarioId, ESRtTables rtts)
    {
        try
        {
            // Scenario ranges are included even when their items are all missing, as noted above
            // GetAll(int scenarioId).
            var items = GetAll(scenarioId);
            // Unlike the page export, a scenario with no ranges produces an empty string rather
            // than an empty MbRanges element.
            if(items.Count == 0)
            {
                return "";
            }
            var xmlO = new XmlDocument();
            XmlElement xmlSubE;
            XmlElement xmlE = xmlO.CreateElement("MbRange");
            XmlElement xmlResults = xmlO.CreateElement("MbRanges");
            foreach (var item in items)
            {
                xmlO.LoadXml(_ToXml(item, rtts));
                xmlSubE = xmlO.DocumentElement;
                xmlResults.AppendChild(xmlSubE);
            }
            xmlE.AppendChild(xmlResults);
            return xmlE.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Serializes one range to an MbRange element string. Stored field ids are replaced by full
    /// field names, so the text can be resolved against another rtts on import.
    /// </summary>
    private string _ToXml(MbRange x, ESRtTables rtts)
    {
        var TabRtName = "";
        var TabDtName = "";
        // When TabId is not in rtts, RtName and DtName are written as empty strings.
        if (rtts.ContainsId(x.TabId))
        {
            var rt = rtts.ItemById(x.TabId);
            TabRtName = rt.RtName;
            TabDtName = rt.Name;
        }
        var xmlO = new XmlDocument();
        XmlElement xmlDoc = xmlO.CreateElement("MbRange");
        string FldNamesInList = "";
        string FldNamesInGrid = "";
        string FldNamesTotalsInGrid = "";
        string ListTitleFieldName = "";
        int fldId;
        if (!string.IsNullOrEmpty(x.FldsInList))
        {
            // Each FldIds entry has the form "table.field", and only the part after the dot is
            // used; for example, "12.345" gives field 345, whose full name is added to FldNames.
            var fldList = JsonConvert.DeserializeObject<FldIdNames>(x.FldsInList);
            string[] fldIds = fldList.FldIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var fldid in fldIds)
            {
                fldId = Int32.Parse(fldid.Split('.')[1]);

                Pubfunc.f_appItemToList(rtts.FindFldFullName(fldId), ref FldNamesInList);
            }
            fldList.FldNames = FldNamesInList;
            // The JSON is rewritten on the passed MbRange itself, so x.FldsInList now carries
            // names as well as ids.
            x.FldsInList = JsonConvert.SerializeObject(fldList);
        }
        if (!string.IsNullOrEmpty(x.FldsInGrid))
        {
            var fldList = JsonConvert.DeserializeObject<FldIdNames>(x.FldsInGrid);
            string[] fldIds = fldList.FldIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var fldid in fldIds)
            {
                fldId = Int32.Parse(fldid.Split('.')[1]);

                Pubfunc.f_appItemToList(rtts.FindFldFullName(fldId), ref FldNamesInGrid);
            }
            fldList.FldNames = FldNamesInGrid;
            x.FldsInGrid = JsonConvert.SerializeObject(fldList);
            // Totals holds ids in "table.field" form. They are exported as full names in the
            // separate FldNamesTotalsInGrid attribute, which the import reads back.
            if (!string.IsNullOrEmpty(fldList.Totals))
            {
                foreach (var fldid in fldList.Totals.Split(','))
                {
                    fldId = Int32.Parse(fldid.Split('.')[1]);
                    Pubfunc.f_appItemToList(rtts.FindFldFullName(fldId), ref FldNamesTotalsInGrid);
                }
            }
        }
        // A ListTitleFldId of 0 or less writes an empty ListTitleFldName.
        if (x.ListTitleFldId > 0)
        {
            ListTitleFieldName = rtts.FindFldFullName(x.ListTitleFldId);
        }

        xmlDoc.SetAttribute("RangeShowTitle",x.RangeShowTitle.ToString());
        xmlDoc.SetAttribute("RangeTitle",x.RangeTitle);
        xmlDoc.SetAttribute("ShowType",((int)x.ShowType).ToString());
        xmlDoc.SetAttribute("RangeOrder",x.RangeOrder.ToString());
        xmlDoc.SetAttribute("RtName",TabRtName);
        xmlDoc.SetAttribute("DtName",TabDtName);
        xmlDoc.SetAttribute("AutoExpend",x.AutoExpend.ToString());
        xmlDoc.SetAttribute("TitleStyle",x.TitleStyle);
        xmlDoc.SetAttribute("ScenarioId",x.ScenarioId.ToString());
        xmlDoc.SetAttribute("RecLayout",x.RecLayout.ToString());
        xmlDoc.SetAttribute("HideLabel",x.HideLabel.ToString());
        xmlDoc.SetAttribute("ColNumEachNum",x.ColNumEachNum.ToString());
        xmlDoc.SetAttribute("FldTitlePos",((int)x.FldTitlePos).ToString());
        xmlDoc.SetAttribute("FstRowLabel",x.FstRowLabel.ToString());
        xmlDoc.SetAttribute("DftState",x.DftState.ToString());
        xmlDoc.SetAttribute("LeftFixColNum",x.LeftFixColNum.ToString());
        xmlDoc.SetAttribute("ListTitleFldName", ListTitleFieldName);
        xmlDoc.SetAttribute("FldsInList",x.FldsInList);
        xmlDoc.SetAttribute("FldsInGrid",x.FldsInGrid);
        xmlDoc.SetAttribute("FldNamesTotalsInGrid", FldNamesTotalsInGrid);
        xmlDoc.SetAttribute("FontSize", x.FontSize.ToString());
        xmlDoc.SetAttribute("CrossMark", x.CrossMark.ToString());
        xmlDoc.SetAttribute("Style", x.Style);       
        xmlDoc.SetAttribute("MultiFldArrange", ((int)x.MultiFldArrange).ToString());
        xmlDoc.SetAttribute("ContainTitle", x.ContainTitle ? "1" : "0");

        // tableData stays empty when there is no detail list.
        var tableData = "";
        if (x.ListId != 0)
        {
            MbInventoryListRepository Rep = new MbInventoryListRepository(st,false);
            tableData = Rep.GetOne(x.ListId, rtts).ToXml(rtts);
        }
        var rangeItemRep = new MbRangeItemRepository(st);
        // Setting InnerXml parses the items XML, followed by the list XML, as the element's
        // children, while the attributes set above are kept.
        xmlDoc.InnerXml = rangeItemRep.ToXml(x.Items, rtts) + tableData;

        return xmlDoc.OuterXml;
    }

    #endregion 业务方法：Business Methods
}
