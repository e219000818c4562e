/*
 * Loads, saves, deletes and moves range items between database rows and XML. MbRangeItemRepository
 * maps each row of the MainTable columns set up in Init_ to an MbRangeItem through _GetBO and
 * _SetBO. Items with a non-zero ListId have their inventory list read or written through a second
 * repository. Save and Delete run inside a transaction. FromXml/_FromXml and ToXml/_ToXml convert
 * between field ids stored in the database and full field names in XML, including ids nested in
 * the DynamicLayout JSON, so the data can be moved between setups whose ids differ.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data.Common;
using CLDBCommon;
using Newtonsoft.Json;

/// <summary>
/// One entry of the JSON array kept in MbRangeItem.DynamicLayout. Fid and HiddenFlds hold ids in
/// the form "atid.rtfid". FidName and HiddenFldNames hold the matching full field names, which the
/// XML import and export fill from each other.
/// </summary>
public class DynamicLayout
{
    public string Fid;
    public string FidName;
    public string HiddenFldNames;
    public string HiddenFlds;
    public string Wftid;
    public int ScenarioType;
    public string Label;
    public string V;
}

/// <summary>
/// In-memory form of one range item row. StdList is filled only when ListId is non-zero, and it is
/// saved before the row itself.
/// </summary>
public class MbRangeItem
{
    public int ItemId { get; set; }
    public int RangeId { get; set; }
    public int RtfId { get; set; }
    public string Title { get; set; }
    public int FldOrder { get; set; }
    public int RttId { get; set; }
    public int ListId { get; set; }
    public MbInventoryList StdList { get; set; }
    public string Style { get; set; }
    public string Attrs { get; set; }
    public int OnlyCamera { get; set; }
    public int BaseType { get; set; }
    public int Hidden { get; set; }
    public int ColSpan { get; set; }
    public string InputStyle { get; set; }
    public string DynamicLayout { get; set; }
    public int HideLabel { get; set; }
    public int HeadMark { get; set; }
    public bool NotNull { get; set; }
    public int StdId { get; set; }
    public CESEnum_StdType StdType { get; set; }
    public string fldAliasOrName { get; set; }
    public Enum_MbInventoryItemAdvShowType ShowType { get; set; }
    public string DataType { get; set; }
    public int ChartId { get; set; }
    public string SwitchOpt{ get; set; }
    public string TAOpt { get; set; }

    public string StyleFactor { get; set; }
}

/// <summary>
/// Repository for range items built on BOSet. Every query clears earlier values and filters first,
/// so the repository's table state only holds the current call's data.
/// </summary>
public class MbRangeItemRepository : BOSet
{
    /// <summary>
    /// Set only by the constructor that takes a connection state, so reading, saving or deleting
    /// items with a list needs an instance built that way.
    /// </summary>
    private MbInventoryListRepository m_oMbListRep;

    /// <summary>
    /// Registers the columns by name for _GetBO and _SetBO. Expand, TitleStyle, UpdTime and
    /// FontSize are registered but neither method maps them to an MbRangeItem property.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbRangeItem", "ES_v_MbRangeItem", "");
        MainTable.AddField("ItemId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbRangeItemId);
        MainTable.AddField("RangeId", ESDataTypes.Int);
        MainTable.AddField("RtfId", ESDataTypes.Int);
        MainTable.AddField("Title", ESDataTypes.Nvarchar);
        MainTable.AddField("Expand", ESDataTypes.Int);
        MainTable.AddField("FldOrder", ESDataTypes.Int);
        MainTable.AddField("RttId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("ListId", ESDataTypes.Int);
        MainTable.AddField("Style", ESDataTypes.Nvarchar);
        MainTable.AddField("TitleStyle", ESDataTypes.Nvarchar);
        MainTable.AddField("Attrs", ESDataTypes.Nvarchar);
        MainTable.AddField("UpdTime", ESDataTypes.DateTime);
        MainTable.AddField("OnlyCamera", ESDataTypes.Int);
        MainTable.AddField("BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("Hidden", ESDataTypes.Int);
        MainTable.AddField("ColSpan", ESDataTypes.Int);
        MainTable.AddField("InputStyle", ESDataTypes.Nvarchar);
        MainTable.AddField("DynamicLayout", ESDataTypes.Nvarchar);
        MainTable.AddField("HideLabel", ESDataTypes.Int);
        MainTable.AddField("FontSize", ESDataTypes.Int);
        MainTable.AddField("HeadMark", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("NotNull", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("StdId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("StdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("FldName", ESDataTypes.Nvarchar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("ShowType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none);
        MainTable.AddField("DataType", ESDataTypes.Nvarchar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("ChartId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none);
        MainTable.AddField("SwitchOpt", ESDataTypes.Nvarchar, "", "", 0, false, CESEnum_SysId.none);
        MainTable.AddField("TAOpt", ESDataTypes.Nvarchar, "", "", 0, false, CESEnum_SysId.none);
        MainTable.AddField("StyleFactor", ESDataTypes.Nvarchar, "", "", 0, false, CESEnum_SysId.none);

    }

    /// <summary>
    /// Only sets up the columns. It neither connects nor creates the list repository.
    /// </summary>
    public MbRangeItemRepository(): base()
    {          
        Init_();          
    } //endof default constructor
    
    /// <summary>
    /// Chains to the default constructor, so the columns exist before Connect runs. The list
    /// repository is created last, on the same connection state.
    /// </summary>
    public MbRangeItemRepository(CESTypeConnState st) : this()
    {
        Connect(st, "", "");
        m_oMbListRep = new MbInventoryListRepository(st, false);
    }

    /// <summary>
    /// Builds an item from row i of the last query result. Every row with a non-zero ListId costs
    /// one extra GetOne on the list repository.
    /// </summary>
    private MbRangeItem _GetBO(int i = 0)
    {
        MbRangeItem x = new MbRangeItem();
        x.ItemId = MainTable.GetFldValue<int>("ItemId", i);
        x.RangeId = MainTable.GetFldValue<int>("RangeId", i);
        x.RtfId = MainTable.GetFldValue<int>("RtfId", i);
        x.Title = MainTable.GetFldValue<string>("Title", i);
        x.FldOrder = MainTable.GetFldValue<int>("FldOrder", i);
        x.RttId = MainTable.GetFldValue<int>("RttId", i);
        x.OnlyCamera = MainTable.GetFldValue<int>("OnlyCamera", i);
        x.BaseType= MainTable.GetFldValue<int>("BaseType", i);
        x.ListId = MainTable.GetFldValue<int>("ListId", i);
        if (x.ListId != 0)
        {
            x.StdList = m_oMbListRep.GetOne(x.ListId, null);
        }
        x.Style = MainTable.GetFldValue<string>("Style", i);
        x.Attrs = MainTable.GetFldValue<string>("Attrs", i);
        x.Hidden = MainTable.GetFldValue<int>("Hidden", i);
        x.ColSpan = MainTable.GetFldValue<int>("ColSpan", i);
        x.InputStyle = MainTable.GetFldValue<string>("InputStyle", i);
        x.DynamicLayout = MainTable.GetFldValue<string>("DynamicLayout", i);
        x.HideLabel = MainTable.GetFldValue<int>("HideLabel", i);
        x.HeadMark = MainTable.GetFldValue<int>("HeadMark", i);
        // Only the stored value 1 gives true. For example, 0 or 2 both read as false.
        x.NotNull = MainTable.GetFldValue<int>("NotNull", i) == 1 ? true : false;
        x.StdId = MainTable.GetFldValue<int>("StdId", i);
        x.StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", i);
        x.fldAliasOrName = MainTable.GetFldValue<string>("FldName", i);
        x.ShowType = (Enum_MbInventoryItemAdvShowType)MainTable.GetFldValue<int>("ShowType", i);
        x.DataType = MainTable.GetFldValue<string>("DataType", i);
        x.ChartId = MainTable.GetFldValue<int>("ChartId", i);
        x.SwitchOpt = MainTable.GetFldValue<string>("SwitchOpt", i);
        x.TAOpt = MainTable.GetFldValue<string>("TAOpt", i);
        x.StyleFactor = MainTable.GetFldValue<string>("StyleFactor", i);

        return x;
    }

    /// <summary>
    /// Writes item values into the current row before Add2DB. RttId, BaseType, FldName and DataType
    /// are read by _GetBO but not written here.
    /// </summary>
    private void _SetBO(MbRangeItem x)
    {

        MainTable.SetFldValue("ItemId", x.ItemId);
        MainTable.SetFldValue("RangeId", x.RangeId);
        MainTable.SetFldValue("RtfId", x.RtfId);
        MainTable.SetFldValue("Title", x.Title);
        MainTable.SetFldValue("FldOrder", x.FldOrder);
        MainTable.SetFldValue("OnlyCamera", x.OnlyCamera);
        MainTable.SetFldValue("ListId", x.ListId);
        MainTable.SetFldValue("Style", x.Style);
        MainTable.SetFldValue("Attrs", x.Attrs);
        MainTable.SetFldValue("Hidden", x.Hidden);
        MainTable.SetFldValue("ColSpan", x.ColSpan);
        MainTable.SetFldValue("InputStyle", x.InputStyle);
        MainTable.SetFldValue("DynamicLayout", x.DynamicLayout);
        MainTable.SetFldValue("HideLabel", x.HideLabel);
        MainTable.SetFldValue("HeadMark", x.HeadMark);
        MainTable.SetFldValue("NotNull", x.NotNull == true ? 1 : 0);
        MainTable.SetFldValue("StdId", x.StdId);
        MainTable.SetFldValue("StdType", x.StdType);
        MainTable.SetFldValue("ShowType", x.ShowType);
        MainTable.SetFldValue("ChartId", x.ChartId);
        MainTable.SetFldValue("SwitchOpt", x.SwitchOpt);
        MainTable.SetFldValue("TAOpt", x.TAOpt);
        MainTable.SetFldValue("StyleFactor", x.StyleFactor);
    }

    /// <summary>
    /// Returns all items of one range, or null after recording the error when the query fails. If
    /// no rows match, the list is empty rather than null.
    /// </summary>
    public List<MbRangeItem> GetAll(int rangeId)
    {
        List<MbRangeItem> items = new List<MbRangeItem>();
        ClearValuesAndFilter();
        MainTable.SetFilter("RangeId", rangeId);

        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            items.Add(_GetBO(i));
        }
        return items;
    }

    /// <summary>
    /// Same as the int overload, but rangeIds goes to SetFilterIn so several ranges load in one
    /// query, and GetList is passed FldOrder.
    /// </summary>
    public List<MbRangeItem> GetAll(string rangeIds)
    {
        List<MbRangeItem> items = new List<MbRangeItem>();
        ClearValuesAndFilter();
        MainTable.SetFilterIn("RangeId", rangeIds);

        if (!MainTable.GetList(false, "", "FldOrder"))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            items.Add(_GetBO(i));
        }
        return items;
    }


    /// <summary>
    /// Returns the item whose ItemId matches. It returns null and records the error when GetOne
    /// fails, and otherwise maps only row 0.
    /// </summary>
    public MbRangeItem GetOne(int itemId)
    {
        MbRangeItem x = new MbRangeItem();
        ClearValuesAndFilter();
        MainTable.SetFilter("ItemId", itemId);

        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        return _GetBO(0);
    }

    /// <summary>
    /// Saves an item in a transaction. The islocal flag is passed by ref to BeginTrans and then
    /// given to CommitTrans and EndTrans, so all three see the same value.
    /// </summary>
    public bool Save(MbRangeItem x)
    {
        bool islocal = false;
        try
        {
            BeginTrans(ref islocal);
            ClearValuesAndFilter();

            // The list is saved first because the ListId it receives is copied onto the item
            // before _SetBO writes it. Returning false here skips the commit, and the finally
            // block still calls EndTrans.
            if (x.StdList != null)
            {
                MbInventoryList list=x.StdList;
                if (!m_oMbListRep.Save(list))
                {
                    SetErr(m_oMbListRep.ErrInfo);
                    return false;
                }

                x.ListId = list.ListId;
            }


            _SetBO(x);
            // The last argument is true only when ItemId is 0, which is the value _FromXml gives
            // to every imported item.
            if (!MainTable.Add2DB(-1, "", false, -1, false, x.ItemId == 0))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref islocal);
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a recorded error and a false result rather than thrown to
            // the caller.
            SetErr("Error in MbRangeItemRepository.Save: " + ex.Message,CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(islocal);
        }
    }

    /// <summary>
    /// Removes the item row first, then its inventory list when ListId is non-zero. Any failure
    /// returns false before CommitTrans, and EndTrans always runs in the finally block.
    /// </summary>
    public bool Delete(MbRangeItem x)
    {
        bool islocal = false;
        try
        {
            BeginTrans(ref islocal);
            ClearValuesAndFilter();

            MainTable.SetFilter("ItemId", x.ItemId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            if (x.ListId!= 0)
            {
                if (!m_oMbListRep.Delete(x.ListId))
                {
                    SetErr(m_oMbListRep.ErrInfo);
                    return false;
                }
            }

            return CommitTrans(ref islocal);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbRangeItemRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(islocal);
        }
    }

    /// <summary>
    /// Left empty because mapping is done by _GetBO and _SetBO, which work with an explicit row
    /// index and item.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Appends one item per child element named MbRangeItem and skips children with other names. A
    /// null node counts as success and leaves items unchanged. The first item that fails stops the
    /// loop with false, and items already appended stay in the list.
    /// </summary>
    public bool FromXml(XmlElement node, ESRtTables rtts, ref List<MbRangeItem> items)
    {
        if (node == null)
            return true;

        foreach (XmlElement itemNode in node.ChildNodes)
        {
            if (itemNode.Name != "MbRangeItem")
                continue;

            MbRangeItem itm=_FromXml(itemNode, rtts);
            if (itm == null)
                return false;
            items.Add(itm);
        }
        return true;
    }

    /// <summary>
    /// Builds a new item from one MbRangeItem element. ItemId and RangeId are left at 0, so the
    /// caller must set the range before saving. The FullName attribute is expected as
    /// "table.field": its two parts are resolved to atid and rtfid, and a value without a dot makes
    /// the [1] index throw.
    /// </summary>
    public MbRangeItem _FromXml(XmlElement node, ESRtTables rtts)
    {
        int atid = 0, rtfid = 0;
        //rtfid/attid
        string fld = node.GetAttribute("FullName");
        if (!string.IsNullOrEmpty(fld))
            rtts.FindRtfsByFullName(fld.Split('.')[0], fld.Split('.')[1], ref atid, ref rtfid);

        MbRangeItem item = new MbRangeItem();
        item.ItemId = 0;
        item.RangeId = 0;
        item.RtfId = rtfid;
        item.Title = node.GetAttribute("Title");
        // FldOrder must be a valid integer. int.Parse throws otherwise, and nothing in this method
        // catches the exception.
        item.FldOrder = int.Parse(node.GetAttribute("FldOrder"));
        item.Style = node.GetAttribute("Style");
        item.Attrs = node.GetAttribute("Attrs");

        // These attributes are read only when a ChartId attribute exists. Without it, the fields
        // stay at 0 or null. _ToXml always writes ChartId, so its own output passes this check.
        if (node.HasAttribute("ChartId"))
        {
            item.OnlyCamera = int.Parse(node.GetAttribute("OnlyCamera"));
            item.Hidden = int.Parse(node.GetAttribute("Hidden"));
            item.ColSpan = int.Parse(node.GetAttribute("ColSpan"));
            item.InputStyle = node.GetAttribute("InputStyle");
            // The same renaming happens in _ToXml, so after export and import these two input
            // styles always come back as "picker".
            if(item.InputStyle== "autoComplete" || item.InputStyle == "selectFilter")
                item.InputStyle = "picker";
            item.DynamicLayout = node.GetAttribute("DynamicLayout");
            if (!string.IsNullOrEmpty(item.DynamicLayout))
            {
                string hiddenRtfIds = "";
                // Rebuilds the ids of each layout entry from its names. For example, FidName "T.F"
                // found as atid 3 and rtfid 41 gives Fid "3.41". An empty FidName gives "0.0".
                List<DynamicLayout> dys = JsonConvert.DeserializeObject<List<DynamicLayout>>(item.DynamicLayout);
                foreach (DynamicLayout dy in dys)
                {
                    // atid and rtfid are reset before every lookup so an empty name cannot reuse
                    // the ids of the previous entry or field.
                    rtfid = 0;
                    atid = 0;
                    hiddenRtfIds = "";
                    if (!string.IsNullOrEmpty(dy.FidName))
                        rtts.FindRtfsByFullName(dy.FidName.Split('.')[0], dy.FidName.Split('.')[1], ref atid, ref rtfid);
                    dy.Fid = atid.ToString() + "." + rtfid.ToString();

                    // Each comma-separated hidden field name is resolved and its "atid.rtfid" is
                    // appended to hiddenRtfIds through f_appItemToList with a comma separator.
                    // HiddenFldNames must not be null here, or Split throws.
                    foreach (string fldname in dy.HiddenFldNames.Split(','))
                    {
                        rtfid = 0;
                        atid = 0;
                        if (!string.IsNullOrEmpty(fldname))
                            rtts.FindRtfsByFullName(fldname.Split('.')[0], fldname.Split('.')[1], ref atid, ref rtfid);
                        Pubfunc.f_appItemToList(atid.ToString() + "." + rtfid.ToString(), ref hiddenRtfIds, ",");
                    }
                    dy.HiddenFlds = hiddenRtfIds;
                    // The stored names are kept for display with each comma replaced by two
                    // spaces. Only HiddenFlds keeps the comma-separated form.
                    dy.HiddenFldNames = dy.HiddenFldNames.Replace(",", "  ");
                }
                item.DynamicLayout = JsonConvert.SerializeObject(dys);
            }
            item.HideLabel = int.Parse(node.GetAttribute("HideLabel"));
            item.ShowType = (Enum_MbInventoryItemAdvShowType)int.Parse(node.GetAttribute("ShowType"));
            item.ChartId = int.Parse(node.GetAttribute("ChartId"));

            // A non-zero ChartId from the file is only a marker. The chart is imported from the
            // MbCharts child, and the id it receives replaces the old one. A failed import records
            // the chart repository's error and returns null, which makes FromXml return false.
            if (item.ChartId != 0)
            {
                XmlElement chartXml = (XmlElement)node.SelectSingleNode("MbCharts");
                MbChartRepository repo1 = new MbChartRepository(st);
                int cNewChartId=0;
                if (!repo1.FromXml(chartXml, rtts, 0, ref cNewChartId))
                {
                    SetErr(repo1.ErrInfo);
                    return null;
                }
                item.ChartId = cNewChartId;
            }
        }
        item.SwitchOpt = node.GetAttribute("SwitchOpt");
        item.TAOpt = node.GetAttribute("TAOpt");

        // The list is imported only when an MbInventoryList child exists and the StdName attribute
        // names a standard list that GetOne finds. Otherwise StdList stays null and the list data
        // is ignored.
        if (node.SelectSingleNode("MbInventoryList") != null)
        {
            string listName = node.GetAttribute("StdName");
            ESStdListRepo listRepo1 = new ESStdListRepo();
            listRepo1.Connect(st, "", "");
            ESStdList list = listRepo1.GetOne(listName);
            if (list != null)
            {
                XmlElement sRootElm = node.SelectSingleNode("MbInventoryList") as XmlElement;
                MbInventoryListRepository listRepo = new MbInventoryListRepository(st,false);
                item.StdList = listRepo.FromXml(sRootElm, list);
            }
        }
        return item;
    }

    /// <summary>
    /// Returns the inner XML of a wrapper root, which is the MbRangeItems element holding one
    /// exported element per item. An empty list returns an empty string. Exceptions are rethrown to
    /// the caller.
    /// </summary>
    internal string ToXml(List<MbRangeItem> list,ESRtTables rtts)
    {
        try
        {
            if (list.Count == 0)
                return "";

            XmlDocument xd = new XmlDocument();
            XmlElement xeRoot = xd.CreateElement("MbRangeItem");

            XmlElement xeItems = xd.CreateElement("MbRangeItems");

            foreach (MbRangeItem item in list)
            {
                xd.LoadXml(_ToXml(item,rtts));
                XmlElement xeItem = xd.DocumentElement;
                xeItems.AppendChild(xeItem);
            }

            xeRoot.AppendChild(xeItems);
            return xeRoot.InnerXml;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Exports one item with names in place of ids so that _FromXml can resolve them again. It
    /// changes DynamicLayout and InputStyle on the item it is given, so the caller's object holds
    /// the exported form afterwards. ItemId, RangeId and StyleFactor are not written.
    /// </summary>
    private string _ToXml(MbRangeItem x,ESRtTables rtts)
    {
        string rtfFullName = rtts.FindFldFullName(x.RtfId);

        if (!string.IsNullOrEmpty(x.DynamicLayout))
        {
            // Reverses the import mapping. For example, Fid "3.41" is parsed to rtfid 41, which is
            // resolved back to a full name. Each "atid.rtfid" in HiddenFlds becomes a name in a
            // comma-separated HiddenFldNames. Every id must contain a dot, or the [1] index
            // throws.
            List<DynamicLayout> dys = JsonConvert.DeserializeObject<List<DynamicLayout>>(x.DynamicLayout);
            int rtfid;
            string inboundFids = "";
            foreach (DynamicLayout dy in dys)
            {
                inboundFids = "";
                rtfid = int.Parse(dy.Fid.Split('.')[1]);
                dy.FidName= rtts.FindFldFullName(rtfid);

                foreach (string fldname in dy.HiddenFlds.Split(','))
                {
                    rtfid = int.Parse(fldname.Split('.')[1]);
                    Pubfunc.f_appItemToList(rtts.FindFldFullName(rtfid), ref inboundFids, ",");
                }
                dy.HiddenFldNames = inboundFids;
            }

            x.DynamicLayout = JsonConvert.SerializeObject(dys);
        }

        XmlDocument xd = new XmlDocument();
        XmlElement xeRoot = xd.CreateElement("MbRangeItem");
        if (x.InputStyle == "autoComplete" || x.InputStyle == "selectFilter")
            x.InputStyle = "picker";
        xeRoot.SetAttribute("FullName", rtfFullName);
        xeRoot.SetAttribute("Title", x.Title);
        xeRoot.SetAttribute("FldOrder", x.FldOrder.ToString());
        xeRoot.SetAttribute("Style", x.Style);
        xeRoot.SetAttribute("Attrs", x.Attrs);
        xeRoot.SetAttribute("OnlyCamera", x.OnlyCamera.ToString());
        xeRoot.SetAttribute("Hidden", x.Hidden.ToString());
        xeRoot.SetAttribute("ColSpan", x.ColSpan.ToString());
        xeRoot.SetAttribute("InputStyle", x.InputStyle);
        xeRoot.SetAttribute("DynamicLayout", x.DynamicLayout);
        xeRoot.SetAttribute("HideLabel", x.HideLabel.ToString());
        xeRoot.SetAttribute("ShowType", ((int)x.ShowType).ToString());
        xeRoot.SetAttribute("ChartId", x.ChartId.ToString());
        xeRoot.SetAttribute("SwitchOpt", x.SwitchOpt);
        xeRoot.SetAttribute("TAOpt", x.TAOpt);

        //List
        if (x.ListId != 0)
        {
            string str1 = "";

            ESRtField fld = rtts.FindFld(x.RtfId);
            if (fld != null)
            {
                if (fld.StdType == CESEnum_StdType.stdList)
                {
                    string QLName = fld.StdName;
                    xeRoot.SetAttribute("StdName", QLName);

                    MbInventoryListRepository repo0 = new MbInventoryListRepository(st, true);
                    MbInventoryList item = repo0.GetOne(x.ListId, null);
                    if (item != null)
                    {
                        ESStdListRepo repo = new ESStdListRepo();
                        repo.Connect(st, "", "");
                        ESStdList QL = repo.GetOne(QLName);
                        str1 = item.ToXml(QL);
                    }
                }
            }
            xeRoot.InnerXml += str1;
        }

        //图表
        if (x.ChartId != 0)
        {
            MbChartRepository repo = new MbChartRepository(st);
            xeRoot.InnerXml += repo.ToXml_One(x.ChartId,rtts);
        }

        return xeRoot.OuterXml;
    }


}

/// <summary>
/// Action bar settings with defaults filled in. Both lists start empty rather than null, iconPos
/// starts as "top", and wftid starts empty.
/// </summary>
public class ActionBars
{

    public string btnShape;
    public bool dft = false;
    public List<ActBtn> btns = new List<ActBtn>();
    public string iconPos = "top";
    public string wftid = "";
}

/// <summary>
/// One button of an action bar. assigns and triggers start as empty lists, and autoAssign starts as
/// false.
/// </summary>
public class ActBtn
{
    public bool autoAssign = false;
    public bool builtIn; //内置
    public string color;
    public string fill;
    public string icon;
    public string id;
    public string label;
    public string typ;  //按钮类型
    public List<object> assigns = new List<object>();
    public List<ActTrigger> triggers = new List<ActTrigger>();
}

/// <summary>
/// A single trigger of a button: fid, fname and v, stored as strings.
/// </summary>
public class ActTrigger {
    public string fid;
    public string fname;
    public string v;
}
