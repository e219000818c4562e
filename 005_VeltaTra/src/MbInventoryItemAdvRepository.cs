/*
 * Maps rows of ES_MbInventoryItemAdv to MbInventoryItemAdv objects and back through the MainTable
 * inherited from BOSet. Init_ declares the table, its read view and the field list. _GetBO and
 * _SetBO copy one row index between MainTable and an object, and GetAll, Save and Delete drive
 * them after setting filters. ResetOrdNum and Clear bypass MainTable and run SQL through m_oDba
 * against every row of one list. Each writing method runs its work between BeginTrans and
 * CommitTrans, with EndTrans in a finally block, all sharing one local flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CLDBCommon;

public class MbInventoryItemAdvRepository : BOSet
{
    /// <summary>
    /// Chooses which view name Init_ passes to SetTableName, so it has to hold its final value
    /// before Init_ runs, as the constructor ensures.
    /// </summary>
    private bool forQry;
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbInventoryItemAdv", forQry ? "ES_v_MbInventoryItemAdvForQry" : "ES_v_MbInventoryItemAdv", "", "", "");
        // ItemId is the only field declared with the sixth argument true and a CESEnum_SysId other
        // than none.
        MainTable.AddField("ItemId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.SysIdMbInventoryItemAdvId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("ListId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("FldId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("OrdNum", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        // FldName and TabId are the only fields declared with the eighth argument true, and they
        // are also the two that _SetBO leaves unset.
        MainTable.AddField("FldName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("TabId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("Title", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("FontSize", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("ColSpan", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("HideLabel", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("Align", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("ShowType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("SysVar", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
        MainTable.AddField("Style", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false, false);
    }
    /// <summary>
    /// Assigns forQry before calling Init_ because Init_ reads it; with the two lines swapped,
    /// ES_v_MbInventoryItemAdv would always be chosen.
    /// </summary>
    public MbInventoryItemAdvRepository(bool forQry = false)
    {
        this.forQry = forQry;
        Init_();
    }
    /// <summary>
    /// Chains to the other constructor first, so the fields are declared before Connect(st) runs.
    /// </summary>
    public MbInventoryItemAdvRepository(CESTypeConnState st, bool forQry = false):this(forQry)
    {
        Connect(st);
    }
    /// <summary>
    /// Builds one object from row i of MainTable, valid from 0 to RecordNum - 1 after a GetList.
    /// ShowType is stored as an int and cast to the enum, so a stored number with no matching
    /// member still becomes an enum value holding that number. UseType is not a field of this table
    /// and stays at its default.
    /// </summary>
    MbInventoryItemAdv _GetBO(int i = 0)
    {
        MbInventoryItemAdv item = new MbInventoryItemAdv();
        item.ItemId = MainTable.GetFldValue<int>("ItemId", i);
        item.ListId = MainTable.GetFldValue<int>("ListId", i);
        item.FldId = MainTable.GetFldValue<int>("FldId", i);
        item.OrdNum = MainTable.GetFldValue<int>("OrdNum", i);
        item.FldName = MainTable.GetFldValue<string>("FldName", i);
        item.TabId = MainTable.GetFldValue<int>("TabId", i);
        item.Title = MainTable.GetFldValue<string>("Title", i);
        item.FontSize = MainTable.GetFldValue<int>("FontSize", i);
        item.ColSpan = MainTable.GetFldValue<int>("ColSpan", i);
        item.HideLabel = MainTable.GetFldValue<int>("HideLabel", i);
        item.Align = MainTable.GetFldValue<string>("Align", i);
        item.ShowType = (Enum_MbInventoryItemAdvShowType)MainTable.GetFldValue<int>("ShowType", i);
        item.SysVar = MainTable.GetFldValue<string>("SysVar", i);
        item.Style = MainTable.GetFldValue<string>("Style", i);
        return item;
    }
    /// <summary>
    /// Copies an object into row i, skipping FldName and TabId, so changes to those two on the
    /// object do not reach MainTable here. ShowType is written back as its int value.
    /// </summary>
    void _SetBO(MbInventoryItemAdv x, int i = 0)
    {
        MainTable.SetFldValue("ItemId", x.ItemId, i);
        MainTable.SetFldValue("ListId", x.ListId, i);
        MainTable.SetFldValue("FldId", x.FldId, i);
        MainTable.SetFldValue("OrdNum", x.OrdNum, i);
        MainTable.SetFldValue("Title", x.Title, i);
        MainTable.SetFldValue("FontSize", x.FontSize, i);
        MainTable.SetFldValue("ColSpan", x.ColSpan, i);
        MainTable.SetFldValue("HideLabel", x.HideLabel, i);
        MainTable.SetFldValue("Align", x.Align, i);
        MainTable.SetFldValue("ShowType", (int)x.ShowType, i);
        MainTable.SetFldValue("SysVar", x.SysVar, i);
        MainTable.SetFldValue("Style", x.Style, i);
    }

    /// <summary>
    /// Filters by ListId, passes "OrdNum" to GetList, then maps each returned row through _GetBO. A
    /// failed GetList yields null rather than an empty list, so callers must tell null apart from
    /// zero rows.
    /// </summary>
    public List<MbInventoryItemAdv> GetAll(int listId)
    {
        List<MbInventoryItemAdv> ret = new List<MbInventoryItemAdv>();
        // Run first so that values and filters left by an earlier call on this instance are not
        // combined with the ListId filter.
        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId, "=");
        if (!MainTable.GetList(false, "", "OrdNum"))
        {
            return null;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            MbInventoryItemAdv item = _GetBO(i);
            ret.Add(item);
        }
        return ret;
    }
    /// <summary>
    /// Returns false if Add2DB fails or anything throws, recording the error through SetErr. A null
    /// x throws inside the try when _SetBO reads it, so that case also ends as false.
    /// </summary>
    public bool Save(MbInventoryItemAdv x)
    {
        bool tact = false;
        try
        {
            // tact is passed by ref so BeginTrans and CommitTrans can change it. The finally block
            // hands its last value to EndTrans on every exit, including the early return and the
            // catch.
            BeginTrans(ref tact);
            ClearValuesAndFilter();
            _SetBO(x);
            if (!MainTable.Add2DB()) { SetErr(MainTable.ErrInfo); return false; }
            return CommitTrans(ref tact);
        }
        catch (Exception e)
        {
            SetErr("Error in MbInventoryItemAdvRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Only item.ItemId is used. The filter matches that single key, and the other fields of item
    /// are ignored.
    /// </summary>
    public bool Delete(MbInventoryItemAdv item)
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
            SetErr("Error in MbInventoryItemAdvRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tact);
        }
    }
    /// <summary>
    /// Sets OrdNum to 0 on every row of the list in one statement. The method's result is whatever
    /// CommitTrans returns.
    /// </summary>
    public bool ResetOrdNum(int listId)
    {
        bool tact = false;
        try
        {
            BeginTrans(ref tact);
            cESParams prmts = new cESParams();
            // listId is bound through cESParams instead of being written into the SQL text.
            prmts.SetInt(0, "ListId", listId, false, "=");
            m_oDba.ExecQuery("update ES_MbInventoryItemAdv set OrdNum=0 where ListId=?", prmts);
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
    /// Deletes only rows of the list whose OrdNum is 0. After ResetOrdNum, this covers every row of
    /// the list not since given a nonzero OrdNum. Example: rows with OrdNum 1, 2 and 3 are all
    /// reset to 0, then one of them is set to 5; Clear then removes the other two.
    /// </summary>
    public bool Clear(int listId)
    {
        bool tact = false;
        try
        {
            BeginTrans(ref tact);
            cESParams prmts = new cESParams();
            prmts.SetInt(0, "ListId", listId, false, "=");
            m_oDba.ExecQuery("delete from ES_MbInventoryItemAdv where ListId=? and OrdNum=0", prmts);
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
    /// Left empty. Row mapping goes through _GetBO and _SetBO instead, which take a row index.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
