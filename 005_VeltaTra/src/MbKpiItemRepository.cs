/*
 * Maps rows of the ES_MbKpiItem table to MbKpiItem objects and back through the inherited
 * MainTable, and serializes a KPI's items to XML. Reads clear the previous filter, set one filter
 * column and copy each returned row through _GetBO. Save and Delete wrap a single MainTable call
 * in BeginTrans, CommitTrans and EndTrans. ResetOrdNum and Clear bypass MainTable and run SQL
 * directly on the KPId. Clear removes only rows whose OrdNum is 0, the value ResetOrdNum writes to
 * every row of a KPI. ToXml assembles its output from the per-item strings of _ToXml.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

public class MbKpiItemRepository : BOSet
{
    protected override void Init_()
    {
        // _GetBO and _SetBO address these fields by name. ItemId alone carries a system-id source
        // (SysIdMbChartItemId).
        MainTable.SetTableName("ES_MbKpiItem", "ES_v_MbKpiItem", "", "", "");
        MainTable.AddField("ItemId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbChartItemId, false, "", "", 0, false, true, "");
        MainTable.AddField("KPId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("FldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("ItemType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("StaticType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("GrpType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("OrdNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        // FullName, BaseType and DtId are declared with a different flag set and are never written
        // by _SetBO, so this repository only reads them back.
        MainTable.AddField("FullName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("OrdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("DtId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
    }

    public MbKpiItemRepository() : base()
    {
        Init_();
    }
    public MbKpiItemRepository(CESTypeConnState st) : this()
    {
        Connect(st, "", "");
    }

    /// <summary>
    /// Copies record i of the last query result into a new object; the default of 0 serves GetOne.
    /// OrdType is stored as an int and cast to CESEnum_OrdType, so an unknown number still yields
    /// an enum value without an exception.
    /// </summary>
    private MbKpiItem _GetBO(int i = 0)
    {
        return new MbKpiItem()
        {
            ItemId = MainTable.GetFldValue<int>("ItemId", i),
            KPId = MainTable.GetFldValue<int>("KPId", i),
            FldId = MainTable.GetFldValue<int>("FldId", i),
            ItemType = MainTable.GetFldValue<int>("ItemType", i),
            StaticType = MainTable.GetFldValue<int>("StaticType", i),
            GrpType = MainTable.GetFldValue<int>("GrpType", i),
            OrdNum = MainTable.GetFldValue<int>("OrdNum", i),
            FullName = MainTable.GetFldValue<string>("FullName", i),
            OrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", i),
            BaseType = MainTable.GetFldValue<int>("BaseType", i),
            DtId = MainTable.GetFldValue<int>("DtId", i),
        };
    }
    /// <summary>
    /// Fills the current record for an insert. FullName, BaseType and DtId are not set, so Save
    /// never writes them.
    /// </summary>
    private void _SetBO(MbKpiItem x)
    {
        MainTable.SetFldValue("ItemId", x.ItemId);
        MainTable.SetFldValue("KPId", x.KPId);
        MainTable.SetFldValue("FldId", x.FldId);
        MainTable.SetFldValue("ItemType", x.ItemType);
        MainTable.SetFldValue("StaticType", x.StaticType);
        MainTable.SetFldValue("GrpType", x.GrpType);
        MainTable.SetFldValue("OrdNum", x.OrdNum);
        MainTable.SetFldValue("OrdType", x.OrdType);
    }

    public List<MbKpiItem> GetAll(int kPId)
    {
        List<MbKpiItem> lst = new List<MbKpiItem>();

        // Clearing first keeps values or a filter left by an earlier call from narrowing this
        // query.
        ClearValuesAndFilter();
        MainTable.SetFilter("KPId", kPId);

        // On failure the error is copied into this object and null is returned. A successful query
        // with no rows gives an empty list instead.
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            lst.Add(_GetBO(i));
        }
        return lst;
    }

    public MbKpiItem GetOne(int itemId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ItemId", itemId);
        // Returns null with the error set whenever MainTable.GetOne reports failure, so callers
        // must check for null before use.
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        return _GetBO();
    }

    public bool Save(MbKpiItem x)
    {
        bool CallFromUI = false;
        try
        {
            // BeginTrans sets CallFromUI by ref, and that same flag is handed to CommitTrans and
            // EndTrans.
            BeginTrans(ref CallFromUI);

            ClearValuesAndFilter();

            _SetBO(x);

            // Add2DB inserts the record filled by _SetBO, with x.ItemId copied as the caller set
            // it.
            if (!MainTable.Add2DB())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // CommitTrans is reached only on success; a false return or an exception leaves the
            // rollback to EndTrans in finally.
            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            // Exceptions become a false return with the message stored through SetErr; EndTrans
            // still runs in finally.
            SetErr("Error in MbKpiItemRepository.Save: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }

    public bool Delete(MbKpiItem x)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);

            ClearValuesAndFilter();

            // Only ItemId is used to find the row; the other properties of x are ignored.
            MainTable.SetFilter("ItemId", x.ItemId);

            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbKpiItemRepository.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }
    public bool ResetOrdNum(int kPId)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);

            var o = new cESParams();
            o.SetInt(0, "KPId", kPId);

            // Sets OrdNum to 0 on every item of the KPI in one parameterised statement; the ? is
            // bound positionally to the KPId set at index 0.
            m_oDba.ExecQuery("update ES_MbKpiItem set OrdNum=0 where KPId=?", o);

            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }
    public bool Clear(int kPId)
    {
        bool CallFromUI = false;
        try
        {
            BeginTrans(ref CallFromUI);

            var o = new cESParams();
            o.SetInt(0, "KPId", kPId);

            // Deletes only the KPI's rows whose OrdNum is still 0. Example: after ResetOrdNum on a
            // KPI with items A, B and C, if B is then given OrdNum 2, Clear removes A and C and
            // keeps B.
            m_oDba.ExecQuery("delete from ES_MbKpiItem where KPId=? and OrdNum=0", o);

            return CommitTrans(ref CallFromUI);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(CallFromUI);
        }
    }

    /// <summary>
    /// Left empty because mapping is done by the private _GetBO and _SetBO.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Returns an empty string for a KPI with no items. Otherwise the result is the inner XML of
    /// the MbKpiItem root: a single MbKpiItems element that holds one MbKpiItem element per item,
    /// in list order.
    /// </summary>
    internal string ToXml(MbKpi x)
    {
        try
        {
            if (x.Items.Count == 0) { return ""; }

            var xDoc = new XmlDocument();
            var xRoot = xDoc.CreateElement("MbKpiItem");
            var xChildren = xDoc.CreateElement("MbKpiItems");
            xRoot.AppendChild(xChildren);

            XmlElement xItem = null;
            foreach (var item in x.Items)
            {
                // Each item string is parsed into the same xDoc, so the resulting element belongs
                // to that document and can be appended to xChildren without importing. AppendChild
                // moves the element out of the document, so the next LoadXml does not remove it.
                xDoc.LoadXml(this._ToXml(item));
                xItem = xDoc.DocumentElement;

                xChildren.AppendChild(xItem);
            }
            return xRoot.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Writes six attributes, with OrdType written as its integer value. ItemId, KPId, FldId,
    /// BaseType and DtId are left out.
    /// </summary>
    private string _ToXml(MbKpiItem x)
    {
        var xDoc = new XmlDocument();
        var xItem = xDoc.CreateElement("MbKpiItem");
        xItem.SetAttribute("FullName", x.FullName);
        xItem.SetAttribute("ItemType", x.ItemType.ToString());
        xItem.SetAttribute("StaticType", x.StaticType.ToString());
        xItem.SetAttribute("GrpType", x.GrpType.ToString());
        xItem.SetAttribute("OrdNum", x.OrdNum.ToString());
        xItem.SetAttribute("OrdType", ((int)x.OrdType).ToString());
        return xItem.OuterXml;
    }
}
