/*
 * Maps rows of the ES_MbChartItem table to MbChartItem objects and back, and converts lists of
 * items to and from XML. Every data method first clears the shared MainTable values and filter and
 * then sets its own, so an instance carries the state of only its latest call. Table failures are
 * copied into the repository with SetErr and signalled by an empty list, null or false. The XML
 * form stores a field as a table.column full name resolved through ESRtTables, and leaves ItemId
 * and ChartId at zero.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;

public class MbChartItemRepository : BOSet
{
    /// <summary>
    /// Registers the table and its six columns; ItemId is the only column tied to a system id
    /// source, SysIdMbChartItemId, while the others pass none.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbChartItem", "", "", "", "");
        MainTable.AddField("ItemId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbChartItemId,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        MainTable.AddField("ChartId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        MainTable.AddField("Title", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        MainTable.AddField("RtfId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        MainTable.AddField("Type", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
        MainTable.AddField("UpdTime", ESDataTypes.Time, "", "", 0, false, CESEnum_SysId.none,
            false, "", "", 0, false, true, "", 0, "", "",
            false, false, true, true, "", false, false, false);
    }
    public MbChartItemRepository() : base()
    {
        Init_();
    }
    /// <summary>
    /// Chains to the default constructor so the column layout is registered before Connect runs.
    /// </summary>
    public MbChartItemRepository(CESTypeConnState st) : this()
    {
        Connect(st, "", "");
    }

    /// <summary>
    /// Reads row i of the last query result; GetOne relies on the default 0, while GetAll passes
    /// each index below RecordNum.
    /// </summary>
    MbChartItem _GetBO(int i = 0)
    {
        return new MbChartItem
        {
            ItemId = MainTable.GetFldValue<int>("ItemId", i, false),
            ChartId = MainTable.GetFldValue<int>("ChartId", i, false),
            RtfId = MainTable.GetFldValue<int>("RtfId", i, false),
            Title = MainTable.GetFldValue<string>("Title", i, false),
            Type = MainTable.GetFldValue<string>("Type", i, false)
        };
    }

    /// <summary>
    /// Writes into the current value set, which Save clears first so that no value from an earlier
    /// call remains.
    /// </summary>
    void _SetBO(MbChartItem x)
    {
        MainTable.SetFldValue("ItemId", x.ItemId);
        MainTable.SetFldValue("ChartId", x.ChartId);
        MainTable.SetFldValue("Title", x.Title);
        MainTable.SetFldValue("RtfId", x.RtfId);
        MainTable.SetFldValue("Type", x.Type);
    }

    public List<MbChartItem> GetAll(int chartId)
    {
        List<MbChartItem> lst = new List<MbChartItem>();
        // Clearing first keeps filters or values from an earlier call on this instance out of this
        // query.
        ClearValuesAndFilter();
        MainTable.SetFilter("ChartId", chartId);
        // A failed query and a chart with no items both yield an empty list; only the recorded
        // error tells them apart.
        if (!MainTable.GetList(false))
        {
            SetErr(MainTable.ErrInfo);
            return lst;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            lst.Add(_GetBO(i));
        }
        return lst;
    }

    public MbChartItem GetOne(int itemId)
    {
        // Returns null with the table error recorded when no row is read; otherwise maps the first
        // row.
        ClearValuesAndFilter();
        MainTable.SetFilter("ItemId", itemId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        return _GetBO(0);
    }

    public bool Save(MbChartItem x)
    {
        // The flag goes by reference to BeginTrans and CommitTrans and then to EndTrans, which the
        // finally block runs on every exit, including the early return after a failed insert and
        // the catch path.
        bool isLocalTrans = false;
        try
        {
            BeginTrans(ref isLocalTrans);
            ClearValuesAndFilter();
            _SetBO(x);
            // Inserts the values set by _SetBO, ItemId included, as a new record.
            if (!MainTable.Add2DB())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref isLocalTrans);
        }
        catch (Exception ex)
        {
            // Exceptions become an error message naming this method, so callers see only false.
            SetErr("Error in MbChartItemRepository.Save: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(isLocalTrans);
        }
    }

    public bool Delete(MbChartItem x)
    {
        bool isLocalTrans = false;
        try
        {
            BeginTrans(ref isLocalTrans);
            ClearValuesAndFilter();
            // Only ItemId selects the row; the other properties of x play no part.
            MainTable.SetFilter("ItemId", x.ItemId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref isLocalTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbChartItemRepository.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(isLocalTrans);
        }
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    /// <summary>
    /// A null node counts as success and leaves items unchanged; children not named MbChartItem are
    /// skipped, and items parsed before a failure stay in the list.
    /// </summary>
    public bool FromXml(XmlElement node, ESRtTables rtts, ref List<MbChartItem> items)
    {
        if (node == null)
            return true;
        MbChartItem info = null;
        foreach (XmlElement childNode in node.ChildNodes)
        {
            if (childNode.Name != "MbChartItem")
                continue;
            info = _FromXml(childNode, rtts);
            if (info == null)
            {
                return false;
            }
            items.Add(info);
        }
        return true;
    }

    public MbChartItem _FromXml(System.Xml.XmlElement node, ESRtTables rtts)
    {
        int tableNo = 0;
        int columnNo = 0;
        string fullName = node.GetAttribute("FullName");

        // Example: FullName "T.C" calls FindRtfsByFullName with "T" and "C", and the column number
        // it returns becomes RtfId; without a FullName attribute both numbers stay 0, so RtfId is
        // 0.
        if (!string.IsNullOrEmpty(fullName))
        {
            rtts.FindRtfsByFullName(fullName.Split('.')[0], fullName.Split('.')[1], ref tableNo, ref columnNo);
        }
        MbChartItem info;
        info = new MbChartItem()
        {
            ItemId = 0,
            ChartId = 0,
            RtfId = columnNo,
            Title = node.GetAttribute("Title"),
            Type = node.GetAttribute("Type"),
        };
        return info;
    }

    internal string ToXml(List<MbChartItem> list, ESRtTables rtts)
    {
        try
        {
            // An empty list gives an empty string rather than an empty MbChartItems element.
            if (list.Count == 0)
                return "";
            XmlDocument doc = new XmlDocument();
            XmlElement node;
            XmlElement root = doc.CreateElement("MbChartItem");
            XmlElement Items = doc.CreateElement("MbChartItems");
            foreach (MbChartItem info in list)
            {
                // Each item's XML is parsed into doc and its root element is appended under Items;
                // root and Items were created by the same doc, so the element can be appended
                // directly.
                doc.LoadXml(_ToXml(info, rtts));
                node = doc.DocumentElement;
                Items.AppendChild(node);
            }
            root.AppendChild(Items);
            // InnerXml drops the outer MbChartItem wrapper, returning a single MbChartItems
            // element with one MbChartItem child per item, the children FromXml looks for.
            return root.InnerXml;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    string _ToXml(MbChartItem x, ESRtTables rtts)
    {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        System.Xml.XmlElement node = doc.CreateElement("MbChartItem");
        // The field is stored as its full name instead of the numeric RtfId; ItemId and ChartId
        // are not written, so items read back through _FromXml carry 0 for both.
        node.SetAttribute("FullName", rtts.FindFldFullName(x.RtfId));
        node.SetAttribute("Title", x.Title);
        node.SetAttribute("Type", x.Type);
        return node.OuterXml;
    }
}
