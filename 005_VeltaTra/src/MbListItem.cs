/*
 * Holds one element of an MbList: its position and size, its Mode and several content fields
 * (SysVar, ConstContent, PreviewContent, CustomContent), text styling, and for grid items the
 * header and content colours plus column definitions in GridCols. GridCols starts as an empty
 * list, so it can be iterated without a null check until the setter replaces it.
 */
using System.Collections.Generic;

public class MbListItem
{
    public int ListItemId { get; set; }
    public int ListId { get; set; }
    public int FldIndex { get; set; }
    public Enum_MbListItemMode Mode { get; set; }
    public int TabId { get; set; }
    public int FldId { get; set; }
    public string SysVar { get; set; }
    public string PreviewContent { get; set; }
    public string ConstContent { get; set; }
    public string CustomContent { get; set; }
    public string CustomContentInnerSpec { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public int FontSize { get; set; }
    public string Color { get; set; }
    public bool ShowTitle { get; set; }
    public string Title { get; set; }
    public Enum_ListItemType ShowType { get; set; }
    public bool GridTitleBold { get; set; }
    public string GridTitleColor { get; set; }
    public string GridTitleBgColor { get; set; }
    public string GridContentColor { get; set; }
    public string GridContentBgColor { get; set; }
    public string GridColsW { get; set; }     //各列所占宽度，用逗号分隔，比如10,20,50
    public List<MbListItemGrid> GridCols
    {
        get { return m_oGridCols; }
        set { m_oGridCols = value; }
    }
    public bool AutoHeight { get; set; } 
    /// <summary>
    /// For a picture item in Const mode, the repository resolves Img as a file name inside its
    /// source folder when saving.
    /// </summary>
    public string Img { get; set; }

    private List<MbListItemGrid> m_oGridCols = new List<MbListItemGrid>();

    public MbListItem()
    {

    }

}
