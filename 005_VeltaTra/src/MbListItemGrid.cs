/*
 * Describes one grid column of an MbListItem, linked back to it by ListItemId.
 */
using CLDBCommon;

public class MbListItemGrid
{
    public int ListItemId { get; set; }
    public int TabId { get; set; }
    public int FldId { get; set; }
    public int FldIndex { get; set; }
    public string FldName { get; set; }
}
