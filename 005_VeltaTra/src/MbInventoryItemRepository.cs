/*
 * Maps rows of ES_MbInventoryItem to MbInventoryItem objects through the inherited MainTable, with
 * forQry choosing which view Init_ names. _GetBO and _SetBO copy one row index to or from an
 * object, and GetAll, Save and Delete use them after clearing and setting filters. ResetOrdNum and
 * Clear send SQL through m_oDba for a whole list. Every write runs between BeginTrans and
 * CommitTrans, with EndTrans in finally. Calling ResetOrdNum and then Clear removes each row of
 * the list whose OrdNum was not set back to nonzero in between.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CLDBCommon;

public class MbInventoryItemRepository : BOSet
{
    /// <summary>
    /// Read by Init_ to pick the view name, so the constructor assigns it before calling Init_.
    /// </summary>
    private bool forQry;
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbInventoryItem", forQry ? "ES_v_MbInventoryItemForQry" : "ES_v_MbInventoryItem", "", "", "");
        // ItemId is the only field with the sixth argument true and a CESEnum_SysId value other
        // than none.
        MainTable.AddField("ItemId", ESDataTypes.ESInt, "", "" ,0 ,true, CESEnum_SysId.SysIdMbInventoryItemId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("ListId", ESDataTypes.ESInt, "", "" ,0 ,false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("FldId", ESDataTypes.ESInt, "", "" ,0 ,false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("OrdNum", ESDataTypes.ESInt, "", "" ,0 ,false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        // FldName and TabId are the only fields declared with the eighth argument true, and _SetBO
        // does not write either of them.
        MainTable.AddField("FldName", ESDataTypes.ESString, "", "" ,0 ,false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("TabId", ESDataTypes.ESInt, "", "" ,0 ,false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("SysVar", ESDataTypes.ESString, "", "" ,0 ,false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("UseType", ESDataTypes.ESInt, "", "" ,0 ,false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
    }
    /// <summary>
    /// Sets forQry first because Init_ reads it; calling Init_ earlier would always select
    /// ES_v_MbInventoryItem.
    /// </summary>
    public MbInventoryItemRepository(bool forQry = false)
    {
        this.forQry = forQry;
        Init_();
    }
    public MbInventoryItemRepository(CESTypeConnState st, bool forQry = false):this(forQry)
    {
        Connect(st);
    }
    /// <summary>
    /// Reads row i, valid from 0 to RecordNum - 1 after GetList. UseType is stored as an int and
    /// cast to Enum_MbFldUseType, so a number with no defined member still passes through
    /// unchanged.
    /// </summary>
    MbInventoryItem _GetBO(int i = 0)
    {
        MbInventoryItem item = new MbInventoryItem();
        item.ItemId = MainTable.GetFldValue<int>("ItemId", i);
        item.ListId = MainTable.GetFldValue<int>("ListId", i);
        item.FldId = MainTable.GetFldValue<int>("FldId", i);
        item.OrdNum = MainTable.GetFldValue<int>("OrdNum", i);
        item.FldName = MainTable.GetFldValue<string>("FldName", i);
        item.TabId = MainTable.GetFldValue<int>("TabId", i);
        item.SysVar = MainTable.GetFldValue<string>("SysVar", i);
        item.UseType = (Enum_MbFldUseType)MainTable.GetFldValue<int>("UseType", i);
        return item;
    }
    /// <summary>
    /// Writes ItemId, ListId, FldId, OrdNum, SysVar and UseType (as int) into row i. FldName and
    /// TabId on the object are not copied.
    /// </summary>
    void _SetBO(MbInventoryItem x, int i = 0)
    {
        MainTable.SetFldValue("ItemId", x.ItemId, i);
        MainTable.SetFldValue("ListId", x.ListId, i);
        MainTable.SetFldValue("FldId", x.FldId, i);
        MainTable.SetFldValue("OrdNum", x.OrdNum, i);
        MainTable.SetFldValue("SysVar", x.SysVar, i);
        MainTable.SetFldValue("UseType", (int)x.UseType, i);
    }
    /// <summary>
    /// On a failed GetList, records MainTable.ErrInfo with SetErr and returns null, which callers
    /// must tell apart from an empty list.
    /// </summary>
    public List<MbInventoryItem> GetAll(int listId)
    {
        List<MbInventoryItem> ret = new List<MbInventoryItem>();
        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId, "=");
        if (!MainTable.GetList(false, "","OrdNum"))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            MbInventoryItem item = _GetBO(i);
            ret.Add(item);
        }
        return ret;
    }
    /// <summary>
    /// Returns false when Add2DB fails or an exception occurs, including a null x, which throws
    /// inside the try.
    /// </summary>
    public bool Save(MbInventoryItem x)
    {
        bool tact = false;
        try
        {
            // The flag passed by ref is what EndTrans receives in finally, whether the method
            // commits, returns early or lands in the catch.
            BeginTrans(ref tact);
            ClearValuesAndFilter();
            _SetBO(x);
            if (!MainTable.Add2DB()) { SetErr(MainTable.ErrInfo); return false; }
            return CommitTrans(ref tact);
        }
        catch (Exception e)
        {
            SetErr("Error in MbInventoryItemRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Deletes by item.ItemId alone. A null item throws inside the try and returns false.
    /// </summary>
    public bool Delete(MbInventoryItem item)
    {
        bool tact = false;
        try
        {
            BeginTrans(ref tact);
            ClearValuesAndFilter();
            MainTable.SetFilter("ItemId", item.ItemId, "=");
            if (!MainTable.Delete()) { SetErr(MainTable.ErrInfo); return false; }
            return CommitTrans(ref tact);
        }
        catch (Exception e)
        {
            SetErr("Error in MbInventoryItemRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Zeroes OrdNum for the whole list in one statement, with listId bound as a parameter. The
    /// result is whatever CommitTrans returns.
    /// </summary>
    public bool ResetOrdNum(int listId)
    {
        bool tact = false;
        try
        {
            BeginTrans(ref tact);
            cESParams prmts = new cESParams();
            prmts.SetInt(0, "ListId", listId, false, "=");
            m_oDba.ExecQuery("update ES_MbInventoryItem set OrdNum=0 where ListId=?", prmts);
            return CommitTrans(ref tact);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Removes only rows of the list with OrdNum 0. An item saved with OrdNum 0 is therefore
    /// deleted here too, just like a row left at zero by ResetOrdNum.
    /// </summary>
    public bool Clear(int listId)
    {
        bool tact = false;
        try
        {
            BeginTrans(ref tact);
            cESParams prmts = new cESParams();
            prmts.SetInt(0, "ListId", listId, false, "=");
            m_oDba.ExecQuery("delete from ES_MbInventoryItem where ListId=? and OrdNum=0", prmts);
            return CommitTrans(ref tact);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Empty. Mapping uses _GetBO and _SetBO with an explicit row index.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
