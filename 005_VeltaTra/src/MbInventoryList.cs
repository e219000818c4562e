/*
 * Holds one list's display settings together with its MbInventoryItem and MbInventoryItemAdv
 * entries, and serializes them to an XML string. The two ToXml overloads differ in how field ids
 * become names: one asks ESRtTables.FindFldFullName, the other looks up FldName in an ESStdList's
 * field list. Both write enum properties as their int values and return only the root element's
 * markup.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using CLDBCommon;

public class MbInventoryList : BOItem
{
    public int ListId { get; set; }
    /// <summary>
    /// Set to ListId by AfterSave_, so it holds the ListId as of the last save.
    /// </summary>
    public int ListId_0 { get; set; }
    public Enum_MbInventoryShowType ShowType { get; set; }
    public int TitleFldId { get; set; }
    public int IconFldId { get; set; }
    public int LocFldId { get; set; }
    public Enum_RangeFldTitlePos FldTitlePos { get; set; }
    public int ColNumEachRow { get; set; }
    public string SysVar { get; set; }
    public Enum_MbInventoryMultiFldArrange MultiFldArrange { get; set; }
    public bool ContainTitle { get; set; }
    /// <summary>
    /// Initialized to empty lists, so the ToXml loops run zero times instead of failing when
    /// nothing was loaded.
    /// </summary>
    public List<MbInventoryItem> Items = new List<MbInventoryItem>();
    public List<MbInventoryItemAdv> ItemAdvs = new List<MbInventoryItemAdv>();
    /// <summary>
    /// Runs after a save: copies ListId into ListId_0 and sets ExistsInDB.
    /// </summary>
    internal override void AfterSave_()
    {
        ListId_0 = ListId;
        ExistsInDB = true;
    }
    /// <summary>
    /// The XmlDocument only serves to create elements. The root is never appended to it, and only
    /// that element's OuterXml is returned. ContainTitle becomes "1" or "0", and items appear in
    /// list order, with OrdNum written only as an attribute.
    /// </summary>
    internal string ToXml(ESRtTables rtts)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            XmlElement eleRoot = doc.CreateElement("MbInventoryList");
            eleRoot.SetAttribute("ShowType", ((int)ShowType).ToString());
            eleRoot.SetAttribute("TitleFldFullName", rtts.FindFldFullName(TitleFldId));
            eleRoot.SetAttribute("IconFldFullName", rtts.FindFldFullName(IconFldId));
            eleRoot.SetAttribute("LocFldFullName", rtts.FindFldFullName(LocFldId));
            eleRoot.SetAttribute("FldTitlePos", ((int)FldTitlePos).ToString());
            eleRoot.SetAttribute("ColNumEachRow", ColNumEachRow.ToString());
            eleRoot.SetAttribute("MultiFldArrange", ((int)MultiFldArrange).ToString());
            eleRoot.SetAttribute("ContainTitle", ContainTitle ? "1" : "0");
            XmlElement eleItems = doc.CreateElement("MbInventoryItems");
            XmlElement eleItem;
            foreach(MbInventoryItem item in Items)
            {
                eleItem = doc.CreateElement("MbInventoryItem");
                eleItem.SetAttribute("FullName", rtts.FindFldFullName(item.FldId));
                eleItem.SetAttribute("OrdNum", item.OrdNum.ToString());
                eleItem.SetAttribute("SysVar", item.SysVar);
                eleItem.SetAttribute("UseType", ((int)item.UseType).ToString());
                eleItems.AppendChild(eleItem);
            }
            eleRoot.AppendChild(eleItems);
            XmlElement eleItemAdvs = doc.CreateElement("MbInventoryItemAdvs");
            // Each advanced item writes its own ShowType, independent of the list's ShowType, and
            // its inherited UseType is not written.
            foreach (MbInventoryItemAdv item in ItemAdvs)
            {
                eleItem = doc.CreateElement("MbInventoryItemAdv");
                eleItem.SetAttribute("FullName", rtts.FindFldFullName(item.FldId));
                eleItem.SetAttribute("OrdNum", item.OrdNum.ToString());
                eleItem.SetAttribute("ShowType", ((int)item.ShowType).ToString());
                eleItem.SetAttribute("Title", item.Title);
                eleItem.SetAttribute("FontSize", item.FontSize.ToString());
                eleItem.SetAttribute("ColSpan", item.ColSpan.ToString());
                eleItem.SetAttribute("HideLabel", item.HideLabel.ToString());
                eleItem.SetAttribute("Align", item.Align);
                eleItem.SetAttribute("SysVar", item.SysVar);
                eleItem.SetAttribute("Style", item.Style);
                eleItemAdvs.AppendChild(eleItem);
            }
            eleRoot.AppendChild(eleItemAdvs);

            return eleRoot.OuterXml;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// Serializes using field names from stdList instead of run-time tables. IconFldFullName and
    /// LocFldFullName are written as empty strings, and no MbInventoryItemAdvs element is produced,
    /// so ItemAdvs is ignored.
    /// </summary>
    internal string ToXml(ESStdList stdList)
    {
        try
        {
            // Returns the FldName of the first field in stdList.Flds with a matching FldId, or an
            // empty string when none matches; for example, FldId 7 absent from Flds gives
            // FullName="".
            Func<int, string> fldId2FullName = (fldId) =>
            {
                CESType_ListFld fld = stdList.Flds.Find((f) => { return f.FldId == fldId; });
                if (fld == null) { return string.Empty; }
                return fld.FldName;
            };

            XmlDocument doc = new XmlDocument();
            XmlElement eleRoot = doc.CreateElement("MbInventoryList");
            eleRoot.SetAttribute("ShowType", ((int)ShowType).ToString());
            eleRoot.SetAttribute("TitleFldFullName", fldId2FullName(TitleFldId));
            eleRoot.SetAttribute("IconFldFullName", "");
            eleRoot.SetAttribute("LocFldFullName", "");
            eleRoot.SetAttribute("FldTitlePos", ((int)FldTitlePos).ToString());
            eleRoot.SetAttribute("ColNumEachRow", ColNumEachRow.ToString());
            eleRoot.SetAttribute("MultiFldArrange", ((int)MultiFldArrange).ToString());
            eleRoot.SetAttribute("ContainTitle", ContainTitle ? "1" : "0");
            XmlElement eleItems = doc.CreateElement("MbInventoryItems");
            XmlElement eleItem;
            foreach (MbInventoryItem item in Items)
            {
                eleItem = doc.CreateElement("MbInventoryItem");
                eleItem.SetAttribute("FullName", fldId2FullName(item.FldId));
                eleItem.SetAttribute("OrdNum", item.OrdNum.ToString());
                eleItem.SetAttribute("SysVar", item.SysVar);
                eleItem.SetAttribute("UseType", ((int)item.UseType).ToString());
                eleItems.AppendChild(eleItem);
            }
            eleRoot.AppendChild(eleItems);

            return eleRoot.OuterXml;
        }
        catch (Exception e)
        {
            throw e;
        }
    }
}

/// <summary>
/// Plain data holder for one list entry. FldName and TabId are filled when read, but the
/// repositories' _SetBO does not write them back.
/// </summary>
public class MbInventoryItem
{
    public int ItemId { get; set; }
    public int ListId { get; set; }
    public int FldId { get; set; }
    public int OrdNum { get; set; }
    public string FldName { get; set; }
    public int TabId { get; set; }
    public string SysVar { get; set; }
    public Enum_MbFldUseType UseType { get; set; }
}
/// <summary>
/// Adds per-field display settings to MbInventoryItem. HideLabel is an int, so ToXml writes it as
/// its number, for example "1".
/// </summary>
public class MbInventoryItemAdv : MbInventoryItem
{
    public string Title { get; set; }
    public int FontSize { get; set; }
    public int ColSpan { get; set; }
    public int HideLabel { get; set; }
    public string Align { get; set; }
    public Enum_MbInventoryItemAdvShowType ShowType { get; set; }
    public string Style { get; set; }
}
