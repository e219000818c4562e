/*
 * Holds a list's settings and its MbListItem entries; Items starts as an empty list rather than
 * null, though the setter accepts any value.
 */
using System.Collections.Generic;

public class MbList
{
    public int ListId { get; set; }
    public Enum_ListApplyTo ApplyTo { get; set; }
    public int ListItemMaxHeight { get; set; }
    public int MaxY { get; set; }
    public int MaxH { get; set; }
    public List<MbListItem> Items
    {
        get { return m_oItems; }
        set { m_oItems = value; }
    }
    public int ShowType { get; set; }
    public int State { get; set;}
    private List<MbListItem> m_oItems = new List<MbListItem>();
    public MbList()
    {

    }
}
